/*
 * Installs, through reflection on Harmony, a prefix on PlayerControllerB.DropBlood that skips
 * native blood for living players whom any raptor stomach reports as a digesting victim. Harmony
 * is reached only by reflection, so no Harmony type is named in code; if Harmony, DropBlood or a
 * suitable Patch overload cannot be found, a warning is logged and blood stays untouched.
 */
using System;
using UnityEngine;

namespace LethalRaptor
{
    /// <summary>Suppression of native player blood while a living player is
    /// held by a raptor belly.</summary>
    internal static class RaptorBellyBloodProtection
    {
        /// <summary>
        /// Set only after a successful patch, so a failed install can be retried by a later call.
        /// </summary>
        private static bool _installed;

        internal static void InstallHooks()
        {
            if (_installed) { return; }
            try
            {
                var harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony", false)
                    ?? Type.GetType("HarmonyLib.Harmony, 0Harmony20", false);
                Type handlerType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", false)
                    ?? Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony20", false);
                // Falls back to scanning loaded assemblies when neither assembly-qualified name
                // resolves.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (harmonyType == null) { harmonyType = asm.GetType("HarmonyLib.Harmony", false); }
                    if (handlerType == null) { handlerType = asm.GetType("HarmonyLib.HarmonyMethod", false); }
                }
                if (harmonyType == null || handlerType == null) { throw new InvalidOperationException("Harmony runtime unavailable"); }
                var original = typeof(GameNetcodeStuff.PlayerControllerB).GetMethod("DropBlood",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?? throw new MissingMethodException("PlayerControllerB.DropBlood");
                var prefix = typeof(RaptorBellyBloodProtection).GetMethod("AllowNativeBlood",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                object harmony = Activator.CreateInstance(harmonyType, new object[] { "LethalRaptor.StomachBlood.v126" });
                object handler = Activator.CreateInstance(handlerType, new object[] { prefix });
                // Takes the first public Patch overload whose first parameter is a MethodBase; its
                // other arguments stay null except the one whose parameter is named prefix.
                var patch = System.Linq.Enumerable.First(harmonyType.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public),
                    m => m.Name == "Patch" && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(System.Reflection.MethodBase));
                var arguments = new object[patch.GetParameters().Length];
                arguments[0] = original;
                int prefixIndex = Array.FindIndex(patch.GetParameters(), p => p.Name == "prefix");
                if (prefixIndex < 1) { throw new MissingMethodException("Harmony.Patch(prefix)"); }
                arguments[prefixIndex] = handler;
                patch.Invoke(harmony, arguments);
                _installed = true;
                RaptorPlugin.Log.LogInfo("[Digestion] native belly bleeding suppressed; exterior and released-player blood unaffected");
            }
            catch (Exception e)
            {
                RaptorPlugin.Log.LogWarning("[Digestion] belly blood patch unavailable: " + RaptorPrivacy.Error(e));
            }
        }

        /// <summary>
        /// Harmony injects the patched player as __instance; returning false skips the original
        /// DropBlood, true lets it run. Null or dead players always bleed normally. Every RaptorAI
        /// is searched on each DropBlood call, and one stomach holding this client id is enough to
        /// suppress blood.
        /// </summary>
        private static bool AllowNativeBlood(GameNetcodeStuff.PlayerControllerB __instance)
        {
            if (__instance == null || __instance.isPlayerDead) { return true; }
            ulong clientId = __instance.playerClientId;
            var ais = UnityEngine.Object.FindObjectsOfType<RaptorAI>();
            foreach (var ai in ais)
            {
                if (ai != null && ai.Stomach != null && ai.Stomach.HasDigestingVictim(clientId))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
