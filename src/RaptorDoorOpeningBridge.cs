/*
 * Hooks three of the game's door methods with Harmony prefixes so a raptor's DoorBreaker can
 * handle a door before the game's own enemy door logic runs. Each prefix returns false when a
 * DoorBreaker reports that it handled the door, which makes Harmony skip the original method; in
 * every other case it returns true and the native code runs. InstallHooks finds Harmony through
 * reflection, picks a Patch overload that has a parameter named prefix, and reuses one argument
 * array for all three patches. A failure is logged as a warning and is not rethrown.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LethalRaptor
{
    internal static class RaptorDoorOpeningBridge
    {
        /// <summary>
        /// Set only after all three patches succeed; it stays false after any exception, so a later
        /// InstallHooks call tries the install again.
        /// </summary>
        private static bool _installed;

        /// <summary>
        /// Prefix for DoorLock.OnTriggerStay(Collider); Harmony fills __instance with the patched
        /// DoorLock. Clients, unspawned doors and colliders that are null or not tagged "Enemy"
        /// return true and keep the native behaviour.
        /// </summary>
        private static bool AllowNativeRaptorTrigger(DoorLock __instance, Collider other)
        {
            if (__instance == null || !__instance.IsServer || !__instance.IsSpawned ||
                other == null || !other.CompareTag("Enemy"))
            {
                return true;
            }

            // An enemy collider carries EnemyAICollisionDetect, whose mainScript is the owning AI;
            // the as-cast yields null for enemies that are not raptors.
            var detector = other.GetComponent<EnemyAICollisionDetect>();
            var raptor = (detector != null ? detector.mainScript : null) as RaptorAI;
            if (raptor == null || raptor.DoorBreaker == null) return true;
            // Inverted so that a successful break returns false and the native trigger is skipped.
            return !raptor.DoorBreaker.TryBreakOnNativeEnemyTrigger(__instance);
        }

        /// <summary>
        /// Prefix for OpenDoorAsEnemyServerRpc. No enemy reference is available here, so every
        /// RaptorAI in the scene is asked in turn, and the first one that claims the door cancels
        /// the native open.
        /// </summary>
        private static bool AllowNativeEnemyOpen(DoorLock __instance)
        {
            if (__instance == null || !__instance.IsSpawned) return true;
            foreach (RaptorAI raptor in UnityEngine.Object.FindObjectsOfType<RaptorAI>())
            {
                if (raptor != null && raptor.DoorBreaker != null &&
                    raptor.DoorBreaker.TryBreakInsteadOfOpening(__instance))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Prefix for AnimatedObjectTrigger.TriggerAnimationNonPlayer; it acts only when the
        /// trigger sits on the same GameObject as a spawned DoorLock.
        /// </summary>
        private static bool AllowNativeDoorAnimation(AnimatedObjectTrigger __instance)
        {
            if (__instance == null) return true;
            var door = __instance.GetComponent<DoorLock>();
            if (door == null || !door.IsSpawned) return true;
            foreach (RaptorAI raptor in UnityEngine.Object.FindObjectsOfType<RaptorAI>())
            {
                if (raptor != null && raptor.DoorBreaker != null &&
                    raptor.DoorBreaker.TryBreakBeforeNativeAnimation(door))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns at once once installed, so repeated calls never stack duplicate patches.
        /// </summary>
        internal static void InstallHooks()
        {
            if (_installed) return;

            try
            {
                // Tries the assembly-qualified name under both assembly names; passing false makes
                // GetType return null instead of throwing.
                Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony", false) ??
                    Type.GetType("HarmonyLib.Harmony, 0Harmony20", false);
                Type methodType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", false) ??
                    Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony20", false);
                // Fallback scan of each loaded assembly; the first assembly that defines a type
                // keeps it.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (harmonyType == null)
                    {
                        harmonyType = assembly.GetType("HarmonyLib.Harmony", false);
                    }
                    if (methodType == null)
                    {
                        methodType = assembly.GetType("HarmonyLib.HarmonyMethod", false);
                    }
                }
                if (harmonyType == null || methodType == null)
                    throw new InvalidOperationException("BepInEx Harmony unavailable");

                // The ?? throw pattern turns a missing game method into an exception that the
                // catch below logs.
                var nativeOpenMethod = typeof(DoorLock).GetMethod(
                    "OpenDoorAsEnemyServerRpc",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                    throw new MissingMethodException("DoorLock.OpenDoorAsEnemyServerRpc");
                var nativeOpenPrefix = typeof(RaptorDoorOpeningBridge).GetMethod(
                    "AllowNativeEnemyOpen",
                    BindingFlags.Static | BindingFlags.NonPublic);
                var harmony = Activator.CreateInstance(harmonyType,
                    "LethalRaptor.DoorNativeContact.v131");
                var harmonyMethod = Activator.CreateInstance(methodType, nativeOpenPrefix);
                // Takes the first public instance Patch whose first parameter is MethodBase; First
                // throws if no such overload exists.
                MethodInfo patchMethod = harmonyType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .First(method => method.Name == "Patch" && method.GetParameters().Length >= 2 &&
                        method.GetParameters()[0].ParameterType == typeof(MethodBase));
                // Slots other than the original and the prefix stay null, which is the same as
                // leaving out Patch's optional postfix and other patch arguments.
                var args = new object[patchMethod.GetParameters().Length];
                args[0] = nativeOpenMethod;
                int prefixIndex = Array.FindIndex(patchMethod.GetParameters(),
                    p => p.Name == "prefix");
                // Index 0 holds the original method, so a prefix index of 0, or -1 when no
                // parameter is named prefix, means the overload does not fit.
                if (prefixIndex <= 0) throw new MissingMethodException("Harmony.Patch(prefix)");
                args[prefixIndex] = harmonyMethod;
                patchMethod.Invoke(harmony, args);

                var nativeAnimation = typeof(AnimatedObjectTrigger).GetMethod(
                    "TriggerAnimationNonPlayer",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                    throw new MissingMethodException("AnimatedObjectTrigger.TriggerAnimationNonPlayer");
                var nativeAnimationPrefix = typeof(RaptorDoorOpeningBridge).GetMethod(
                    "AllowNativeDoorAnimation",
                    BindingFlags.Static | BindingFlags.NonPublic);
                // Reuses args: only slot 0 and the prefix slot change, and the remaining slots are
                // still null.
                args[0] = nativeAnimation;
                args[prefixIndex] = Activator.CreateInstance(methodType, nativeAnimationPrefix);
                patchMethod.Invoke(harmony, args);

                // The explicit Type[] selects the overload that takes a single Collider.
                var nativeContact = typeof(DoorLock).GetMethod(
                    "OnTriggerStay",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new Type[] { typeof(Collider) }, null) ??
                    throw new MissingMethodException("DoorLock.OnTriggerStay(Collider)");
                var nativeContactPrefix = typeof(RaptorDoorOpeningBridge).GetMethod(
                    "AllowNativeRaptorTrigger",
                    BindingFlags.Static | BindingFlags.NonPublic);
                args[0] = nativeContact;
                args[prefixIndex] = Activator.CreateInstance(methodType, nativeContactPrefix);
                patchMethod.Invoke(harmony, args);
                _installed = true;
                RaptorPlugin.Log.LogInfo("[DoorBreak] native collider + animation + enemy-opening interception installed");
            }
            catch (Exception e)
            {
                RaptorPlugin.Log.LogWarning("[DoorBreak] native opening interception unavailable " +
                    "(proximity fallback remains): " + RaptorPrivacy.Error(e));
            }
        }
    }
}
