/*
 * Stops other enemies' collision handling from acting on a RaptorAI, while collisions between
 * non-Raptor enemies and a Raptor's contact with itself run as before. InstallHooks finds
 * Harmony's types through reflection, then puts the AllowNativeEnemyCollision prefix on
 * EnemyAI.OnCollideWithEnemy and on each override of it in the same assembly, patching
 * GiantKiwiAI's first. The prefix decides with the pure rule in RaptorMonsterDamageRules and, on
 * the server, logs a blocked contact at most once every 5 seconds per Raptor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalRaptor;

internal static class RaptorMonsterDamageRules
{
    /// <summary>
    /// True only when an enemy hits a Raptor other than itself: (true, true, false) suppresses the
    /// contact, while (true, true, true) lets a self-collision through.
    /// </summary>
    internal static bool SuppressContact(bool attackerIsEnemy, bool victimIsRaptor, bool sameEnemyInstance)
        => attackerIsEnemy && victimIsRaptor && !sameEnemyInstance;
}

/// <summary>
/// Enemy-versus-Raptor immunity, deliberately distinct from player capture.
/// Native enemy contact is denied at EnemyAI.OnCollideWithEnemy and its overrides,
/// while natural Sapsucker fights remain untouched.
/// </summary>
internal static class RaptorMonsterDamageProtection
{
    private static bool _installed;
    /// <summary>
    /// Per-Raptor log timers; the weak table lets an entry be collected together with its Raptor.
    /// </summary>
    private static readonly ConditionalWeakTable<RaptorAI, LogThrottle> Notices = new ConditionalWeakTable<RaptorAI, LogThrottle>();
    private sealed class LogThrottle { internal float NextAt; }
    /// <summary>
    /// Counts successful patches and is reported in the enable log.
    /// </summary>
    internal static int PatchedMethods { get; private set; }
    /// <summary>
    /// Set once GiantKiwiAI's override is patched, and it alone decides _installed.
    /// </summary>
    internal static bool GiantKiwiProtected { get; private set; }
    /// <summary>
    /// Harmony prefix on OnCollideWithEnemy(Collider, EnemyAI): __instance is the enemy whose
    /// handler runs and __1 is the enemy it collided with. Returning false skips the handler for
    /// that call; a non-Raptor victim, a null attacker or a self-collision runs normally.
    /// </summary>
    private static bool AllowNativeEnemyCollision(EnemyAI __instance, EnemyAI __1)
    {
        RaptorAI victim = __1 as RaptorAI;
        if (victim == null || !RaptorMonsterDamageRules.SuppressContact(__instance != null, true, ReferenceEquals(__instance, __1))) return true;
        if (__instance != null && __instance.IsServer)
        {
            // GetValue creates a throttle the first time a Raptor is seen. A block at t=8 s
            // silences further notices about that Raptor until t=13 s, although blocking
            // continues.
            LogThrottle t = Notices.GetValue(victim, _ => new LogThrottle());
            if (Time.time >= t.NextAt)
            {
                t.NextAt = Time.time + 5f;
                RaptorPlugin.Log.LogInfo("[MonsterShield] blocked native enemy contact: " +
                                         "attacker=" + __instance.GetType().Name + " (" + __instance.NetworkObjectId + "), " +
                                         "Raptor=" + victim.NetworkObjectId + "; player damage unchanged.");
            }
        }
        return false;
    }

    internal static void InstallHooks()
    {
        if (_installed) return;
        try
        {
            // Tries two assembly-qualified names first, then falls back to any loaded assembly
            // that defines the types.
            Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony", false) ??
                               Type.GetType("HarmonyLib.Harmony, 0Harmony20", false);
            Type methodType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", false) ??
                              Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony20", false);
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (harmonyType == null) harmonyType = a.GetType("HarmonyLib.Harmony", false);
                if (methodType == null) methodType = a.GetType("HarmonyLib.HarmonyMethod", false);
            }
            if (harmonyType == null || methodType == null) throw new InvalidOperationException("BepInEx Harmony runtime unavailable");

            // A separate Harmony instance, created through reflection and identified by its own id
            // string.
            object harmony = Activator.CreateInstance(harmonyType, "LethalRaptor.MonsterContactImmunity.v111");
            // Takes the first public Patch overload whose first parameter is the target method;
            // First throws if there is none, and the outer catch logs it.
            MethodInfo patch = harmonyType.GetMethods(BindingFlags.Public | BindingFlags.Instance).First(m =>
                m.Name == "Patch" && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(MethodBase));
            MethodInfo prefix = typeof(RaptorMonsterDamageProtection).GetMethod(nameof(AllowNativeEnemyCollision), BindingFlags.Static | BindingFlags.NonPublic);
            object harmonyMethod = Activator.CreateInstance(methodType, prefix);
            Type[] signature = { typeof(Collider), typeof(EnemyAI) };
            List<MethodInfo> targets = new List<MethodInfo>();
            // The base declaration must exist; otherwise installation stops with a logged error.
            MethodInfo declared = typeof(EnemyAI).GetMethod("OnCollideWithEnemy",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, signature, null) ??
                throw new MissingMethodException("EnemyAI.OnCollideWithEnemy(Collider, EnemyAI)");
            targets.Add(declared);
            // Only concrete subclasses in EnemyAI's own assembly are searched. DeclaredOnly finds
            // just the methods each class defines itself, and the base-definition test keeps real
            // overrides and drops methods that only hide the base.
            foreach (Type candidate in typeof(EnemyAI).Assembly.GetTypes())
            {
                if (candidate == typeof(EnemyAI) || !candidate.IsSubclassOf(typeof(EnemyAI)) || candidate.IsAbstract) continue;
                MethodInfo overridden = candidate.GetMethod("OnCollideWithEnemy",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, signature, null);
                if (overridden != null && overridden.GetBaseDefinition() == declared) targets.Add(overridden);
            }

            // GiantKiwiAI goes first, so its result, which controls _installed, is settled before
            // any other patch.
            foreach (MethodInfo target in targets.OrderBy(m => m.DeclaringType == typeof(GiantKiwiAI) ? 0 : 1))
            {
                try
                {
                    // All other Patch arguments stay null. The prefix slot is found by parameter
                    // name, and an index below 1, including not found, aborts this target.
                    object[] args = new object[patch.GetParameters().Length];
                    args[0] = target;
                    int prefixIndex = Array.FindIndex(patch.GetParameters(), p => p.Name == "prefix");
                    if (prefixIndex < 1) throw new MissingMethodException("Harmony.Patch(prefix)");
                    args[prefixIndex] = harmonyMethod;
                    patch.Invoke(harmony, args);
                    PatchedMethods++;
                    if (target.DeclaringType == typeof(GiantKiwiAI)) GiantKiwiProtected = true;
                }
                catch (Exception e) { RaptorPlugin.Log.LogWarning("[MonsterShield] native contact patch unavailable for " + target.DeclaringType?.Name + ": " + RaptorPrivacy.Error(e)); }
            }
            // While GiantKiwiAI is unprotected, _installed stays false, so a later call runs the
            // whole installation again.
            _installed = GiantKiwiProtected;
            if (!GiantKiwiProtected) RaptorPlugin.Log.LogError("[MonsterShield] CRITICAL: GiantKiwiAI contact was not patched. Raptor can still be damaged by its attack.");
            else RaptorPlugin.Log.LogInfo("[MonsterShield] native monster contact protection enabled " +
                                         "for Raptor victims only; " + PatchedMethods + " methods, GiantKiwiAI protected. " +
                                         "Player hits, environmental effects, natural Sapsuckers unchanged.");
        }
        catch (Exception e) { RaptorPlugin.Log.LogError("[MonsterShield] could not install native enemy contact protection: " + RaptorPrivacy.Error(e)); }
    }
}
