/*
 * Installs Harmony prefixes on CadaverGrowthAI's burst and local-death methods so that a player
 * held by a living raptor is handled by that raptor's cadaver containment instead of the native
 * Cadaver Growth flow. Harmony is found by reflection rather than referenced directly. Each prefix
 * asks FindHolder which containment claims the player. When none does, it returns true and the
 * native method runs unchanged. Install has to succeed before either prefix can fire; a failure is
 * logged and leaves Installed false.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

internal static class RaptorCadaverHooks
{
    private static bool _installed;
    internal static bool Installed => _installed;

    internal static void Install()
    {
        if (_installed) return;
        try
        {
            // The two known assembly names are tried first; the loop below scans every loaded
            // assembly only if either type is still missing.
            var harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony", false) ?? Type.GetType("HarmonyLib.Harmony, 0Harmony20", false);
            var methodType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", false) ?? Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony20", false);
            if (harmonyType == null || methodType == null)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    harmonyType ??= assembly.GetType("HarmonyLib.Harmony", false);
                    methodType ??= assembly.GetType("HarmonyLib.HarmonyMethod", false);
                }
            }
            if (harmonyType == null || methodType == null) throw new InvalidOperationException("BepInEx Harmony runtime is not loaded");
            var harmony = Activator.CreateInstance(harmonyType, "LethalRaptor.Cadaver.v1")!;
            // Uses the first public instance Patch overload whose first parameter is a MethodBase,
            // so the original method and the prefix fill slots 0 and 1.
            var patch = harmonyType.GetMethods(BindingFlags.Instance | BindingFlags.Public).First(m =>
                m.Name == "Patch" && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(MethodBase));
            void Hook(string original, string prefix)
            {
                var o = typeof(CadaverGrowthAI).GetMethod(original, BindingFlags.Public | BindingFlags.Instance) ?? throw new MissingMethodException(original);
                var p = typeof(RaptorCadaverHooks).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static) ?? throw new MissingMethodException(prefix);
                var wrapped = Activator.CreateInstance(methodType, p)!;
                // The array matches the overload's full parameter count; every slot after the
                // prefix stays null, so only a prefix is applied.
                var args = new object?[patch.GetParameters().Length];
                args[0] = o;
                args[1] = wrapped;
                patch.Invoke(harmony, args);
            }
            Hook(nameof(CadaverGrowthAI.BurstFromPlayer), nameof(InterceptBurst));
            Hook(nameof(CadaverGrowthAI.OnLocalPlayerDie), nameof(InterceptDeath));
            // Set only after both hooks are applied; an exception in either Hook call skips this
            // and goes to the error log.
            _installed = true;
            RaptorPlugin.Log.LogInfo("[Cadaver] native V81 burst/death Harmony hooks installed (BepInEx runtime library).");
        }
        catch (Exception error)
        {
            RaptorPlugin.Log.LogError("[Cadaver] could not install native containment hooks; Cadaver integration disabled: " + RaptorPrivacy.Error(error));
        }
    }

    /// <summary>
    /// Scans every RaptorAI in the scene on each call and returns the containment of the first
    /// living raptor that has the player swallowed or holds a reservation for them; null means the
    /// player is not claimed.
    /// </summary>
    private static RaptorCadaverContainment? FindHolder(ulong playerId)
    {
        foreach (var raptor in UnityEngine.Object.FindObjectsOfType<RaptorAI>())
        {
            if (raptor != null && !raptor.isEnemyDead && raptor.Stomach != null && raptor.CadaverContainment != null &&
                (raptor.Stomach.IsSwallowed(playerId) || raptor.CadaverContainment.HasReservation(playerId)))
                return raptor.CadaverContainment;
        }
        return null;
    }

    // V81 source: BurstFromPlayer(PlayerControllerB, Vector3 origin, Vector3 facing).
    private static bool InterceptBurst(CadaverGrowthAI __instance, PlayerControllerB __0, Vector3 __1, Vector3 __2)
    {
        // In a Harmony prefix, returning true lets the original method run and returning false
        // skips it.
        if (__0 == null) return true;
        var holder = FindHolder(__0.playerClientId);
        if (holder == null) return true; // unrelated Cadaver Growth/vanilla path remains true to V81
        holder.CaptureNativeBurst(__instance, __0, true);
        return false; // suppress this native burst
    }

    // V81 source: OnLocalPlayerDie(PlayerControllerB, CauseOfDeath).
    private static bool InterceptDeath(CadaverGrowthAI __instance, PlayerControllerB __0, CauseOfDeath __1)
    {
        if (__0 == null) return true;
        var holder = FindHolder(__0.playerClientId);
        if (holder == null) return true;

        // Mask death is checked before the duplicate-reservation check, so the mask cleanup still
        // runs for a player who already has a reservation.
        if (holder.MaskDeathWins(__0.playerClientId))
        {
            holder.CompleteNativeInfectionCleanup(__instance, __0.playerClientId);
            RaptorPlugin.Log.LogInfo($"[Cadaver] mask-corruption victim={__0.playerClientId}; Cadaver transformation suppressed.");
            return false;
        }
        if (holder.HasReservation(__0.playerClientId)) return false; // duplicate death while held
        // A claimed player whose death the containment rejects still has the native transformation
        // skipped, because this path also returns false.
        if (!holder.EligibleOnDeath(__instance, __0, __1)) return false;
        // The capture is recorded with false, unlike the burst path's true. Then the burst is
        // relayed through the native RPC with the player's current position and euler angles. A
        // failed relay is only logged, and the native method is skipped either way.
        holder.CaptureNativeBurst(__instance, __0, false);
        try { __instance.SyncBurstFromPlayerRpc((int)__0.playerClientId, __0.transform.position, __0.transform.eulerAngles); }
        catch (Exception error) { RaptorPlugin.Log.LogWarning("[Cadaver] native burst relay failed: " + RaptorPrivacy.Error(error)); }
        return false;
    }
}
