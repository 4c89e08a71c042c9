/*
 * Keeps an EarAI enemy, loaded from another assembly, from grabbing, slapping or finishing a
 * player whom RaptorCaptiveTargetRegistry reports as swallowed, and leaves its other behaviour
 * alone. Install enables the work and forces a first scan. DiscoverLateLoadedMods then rescans the
 * loaded assemblies at most every 5 seconds until EarAI is either hooked or rejected, and
 * InstallEarHooks puts Harmony prefixes on five of its methods that take an int. Each prefix asks
 * IsCapturedIndex whether its player-index argument points at a swallowed player and, if it does,
 * skips or neutralises the call. Pump and OnCaptiveRosterChanged also cancel executions already
 * under way on the server, and suppression and failure reports share one 5-second throttle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalRaptor;

/// <summary>
/// Compatibility seams reached only after the existing swallow/captive validators
/// accept a live Raptor mouth occupant. Normal gameplay, noise investigation and
/// death cleanup remain untouched.
/// </summary>
internal static class RaptorModdedEnemyCompatibility
{
    /// <summary>
    /// Matches EarAI members of any access level; static members are excluded, so only instance
    /// fields and methods are found.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static readonly Harmony Patcher = new Harmony("LethalRaptor.CaptiveModdedEnemyAdapters.v134");
    /// <summary>
    /// Methods already patched, so that repeated discovery never patches the same method twice; an
    /// entry is removed again when its patch fails.
    /// </summary>
    private static readonly HashSet<MethodBase> PatchedMethods = new HashSet<MethodBase>();
    /// <summary>
    /// _earType is set once InstallEarHooks runs and gates Pump. The holder field and the stop RPC
    /// stay null if EarAI lacks them, which turns off active-execution cancellation but leaves the
    /// RPC prefixes working.
    /// </summary>
    private static Type _earType;
    private static FieldInfo _earTargetHolder;
    private static MethodInfo _earStopClientRpc;
    /// <summary>
    /// _earDiscoveryFinished stops further scans once the type is hooked or rejected;
    /// _earHooksComplete records that all five prefixes and both cleanup members were found.
    /// </summary>
    private static bool _initialized, _earDiscoveryFinished, _earHooksComplete;
    /// <summary>
    /// Time.time deadlines for the next rescan, the next reconcile sweep and the shared report
    /// throttle.
    /// </summary>
    private static float _nextDiscoveryAt, _nextReconcileAt, _nextSuppressionReportAt;
    /// <summary>
    /// The config toggle is read on every use, and a missing config entry counts as off. Off
    /// disables discovery, every prefix check and reconciliation.
    /// </summary>
    internal static bool EarEnabled => RaptorDevConfig.ProtectSwallowedPlayersFromTheEar?.Value ?? false;
    internal static void Install()
    {
        // Runs only once; the forced scan skips the 5-second timer so discovery starts at once.
        if (_initialized) return;
        _initialized = true;
        DiscoverLateLoadedMods(true);
    }
    internal static void DiscoverLateLoadedMods(bool force = false)
    {
        // Returns early before Install has run, while the toggle is off, after discovery has
        // finished, or when an unforced call comes before the deadline. If no matching assembly is
        // present, nothing is marked finished, so later calls keep scanning; for example, a scan
        // at t=12 s allows the next one at t=17 s.
        if (!_initialized || !EarEnabled || _earDiscoveryFinished || !force && Time.time < _nextDiscoveryAt) return;
        _nextDiscoveryAt = Time.time + 5f;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            string name;
            // An assembly whose name cannot be read is skipped instead of ending the scan.
            try { name = assembly.GetName().Name; }
            catch { continue; }
            if (!string.Equals(name, "ModAuthor.TheEar", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, "TheEar", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // Three namespace forms are tried. The type must derive from EnemyAI because the
                // prefixes receive the instance as EnemyAI __instance.
                Type ear = assembly.GetType("TheEar.EarAI", false) ??
                           assembly.GetType("EarAI", false) ??
                           assembly.GetType("ModAuthor.TheEar.EarAI", false);
                if (ear == null || !typeof(EnemyAI).IsAssignableFrom(ear))
                {
                    RaptorPlugin.Log.LogWarning("[CaptiveModCompat] found " + name + ", but no compatible EarAI type; adapter not installed.");
                    // An assembly with the right name but no usable type is final: scanning stops
                    // and no hooks are installed.
                    _earDiscoveryFinished = true;
                    break;
                }
                InstallEarHooks(ear);
                _earDiscoveryFinished = true;
            }
            catch (Exception e)
            {
                // An exception leaves discovery unfinished, so the next timed scan retries.
                RaptorPlugin.Log.LogWarning("[CaptiveModCompat] The Ear discovery deferred: " + RaptorPrivacy.Error(e));
            }
            // Only the first assembly with a matching name is examined in each scan.
            break;
        }
    }
    /// <summary>
    /// Caches the two cleanup members, then patches the five RPCs and counts how many succeed.
    /// Missing cleanup members only disable cancellation, because the prefixes decide from the
    /// index argument alone.
    /// </summary>
    private static void InstallEarHooks(Type ear)
    {
        _earType = ear;
        _earTargetHolder = ear.GetField("targetPlayerHolder", Members);
        _earStopClientRpc = ear.GetMethod("StopKillAnimationClientRpc", Members, null, new[] { typeof(int) }, null);
        int installed = 0;
        installed += PatchEarMethod(ear, "GrabPlayerServerRpc", nameof(RejectServerGrab));
        installed += PatchEarMethod(ear, "TriggerAttackClientRpc", nameof(RejectLateAttack));
        installed += PatchEarMethod(ear, "GrabPlayerClientRpc", nameof(RejectLateGrab));
        installed += PatchEarMethod(ear, "KillFinishedServerRpc", nameof(RejectServerFinish));
        installed += PatchEarMethod(ear, "KillFinishedClientRpc", nameof(SuppressFinishDamageButAllowCleanup));
        // Methods that were already patched count as installed, so a repeat call can still reach
        // 5.
        _earHooksComplete = installed == 5 && _earTargetHolder != null && _earStopClientRpc != null;

        if (_earTargetHolder == null || _earStopClientRpc == null)
            RaptorPlugin.Log.LogWarning("[CaptiveModCompat] The Ear v1.0.3 active-execution cleanup members unavailable; its independent attack RPC guards will still be used.");

        RaptorPlugin.Log.LogInfo($"[CaptiveModCompat] The Ear v1.0.3: {installed}/5 RPC guards installed; " +
                                 $"active-grab cancellation={_earTargetHolder != null && _earStopClientRpc != null}; " +
                                 $"full adapter={_earHooksComplete}. Noise detection untouched.");
    }
    /// <summary>
    /// Looks up methodName(int) with a void return and attaches the named static prefix. Returns 1
    /// on success or when the method is already patched and 0 otherwise, so InstallEarHooks can add
    /// the results.
    /// </summary>
    private static int PatchEarMethod(Type ear, string methodName, string prefixName)
    {
        MethodInfo target = ear.GetMethod(methodName, Members, null, new[] { typeof(int) }, null);
        if (target == null || target.ReturnType != typeof(void))
        {
            RaptorPlugin.Log.LogWarning("[CaptiveModCompat] EarAI." + methodName + "(int) signature unavailable.");
            return 0;
        }
        // HashSet.Add returns false for a method patched earlier, and that case is treated as
        // success.
        if (!PatchedMethods.Add(target)) return 1;
        try {
            MethodInfo prefix = typeof(RaptorModdedEnemyCompatibility).GetMethod(prefixName, BindingFlags.Static | BindingFlags.NonPublic);
            Patcher.Patch(target, new HarmonyMethod(prefix));
        return 1;
        }
        catch (Exception e) {
            // Removing the entry lets a later call try this patch again.
            PatchedMethods.Remove(target);
            RaptorPlugin.Log.LogWarning("[CaptiveModCompat] EarAI." + methodName + " patch failed: " + RaptorPrivacy.Error(e));
            return 0;
        }
    }

    /// <summary>
    /// True only when the toggle is on, a captive exists, and index is a valid slot in
    /// allPlayerScripts whose player the registry marks as swallowed. A negative or out-of-range
    /// index, such as -1, gives false.
    /// </summary>
    private static bool IsCapturedIndex(int index)
    {
        if (!EarEnabled || !RaptorCaptiveTargetRegistry.HasCaptives || index < 0) return false;
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        return players != null && index < players.Length && RaptorCaptiveTargetRegistry.IsSwallowed(players[index]);
    }
    /// <summary>
    /// In these Harmony prefixes, __0 is the RPC's int player-index argument, and returning false
    /// skips the original method. The server grab is blocked only on the server; clients run it
    /// unchanged.
    /// </summary>
    private static bool RejectServerGrab(EnemyAI __instance, int __0)
    {
        if (!__instance.IsServer || !IsCapturedIndex(__0)) return true;
        ReportSuppressed("server grab", __0);
        return false;
    }
    /// <summary>
    /// Blocks the attack RPC for a captured index on every peer, whether server or client.
    /// </summary>
    private static bool RejectLateAttack(EnemyAI __instance, int __0)
    {
        if (!IsCapturedIndex(__0)) return true;
        ReportSuppressed("late slap RPC", __0);
        return false;
    }
    /// <summary>
    /// On the server, a late grab also stops any execution already started before the RPC itself is
    /// skipped.
    /// </summary>
    private static bool RejectLateGrab(EnemyAI __instance, int __0)
    {
        if (!IsCapturedIndex(__0)) return true;
        if (__instance.IsServer) CancelEarExecution(__instance);
        ReportSuppressed("late grab RPC", __0);
        return false;
    }
    private static bool RejectServerFinish(EnemyAI __instance, int __0)
    {
        if (!__instance.IsServer || !IsCapturedIndex(__0)) return true;
        CancelEarExecution(__instance);
        ReportSuppressed("server execution finish", __0);
        return false;
    }
    /// <summary>
    /// This prefix returns void, so the original method always runs. Only a captured index is
    /// replaced with -1, so the original runs without that player's index.
    /// </summary>
    private static void SuppressFinishDamageButAllowCleanup(ref int __0)
    {
        if (!IsCapturedIndex(__0)) return;
        ReportSuppressed("late finish damage", __0);
        __0 = -1;
    }
    /// <summary>
    /// A roster change triggers a sweep at once instead of waiting for the next Pump interval;
    /// nothing happens while the toggle is off or no captive remains.
    /// </summary>
    internal static void OnCaptiveRosterChanged() { if (EarEnabled && RaptorCaptiveTargetRegistry.HasCaptives) CancelCapturedExecutions(); }
    /// <summary>
    /// Each call first lets discovery run, then sweeps at most every 0.35 s while EarAI is known
    /// and captives exist. For example, a sweep at t=2.00 s holds off the next one until t=2.35 s.
    /// </summary>
    internal static void Pump()
    {
        DiscoverLateLoadedMods(false);
        if (!EarEnabled || _earType == null || !RaptorCaptiveTargetRegistry.HasCaptives || Time.time < _nextReconcileAt) return;
        _nextReconcileAt = Time.time + 0.35f;
        CancelCapturedExecutions();
    }
    /// <summary>
    /// Sweeps every EnemyAI in the scene and stops only spawned EarAI instances, handled on the
    /// server, whose targetPlayerHolder holds a swallowed player. Null or non-player values in that
    /// field are passed over.
    /// </summary>
    private static void CancelCapturedExecutions()
    {
        if (_earType == null || _earTargetHolder == null || _earStopClientRpc == null) return;
        foreach (EnemyAI enemy in Object.FindObjectsOfType<EnemyAI>())
        {
            if (enemy == null || !_earType.IsInstanceOfType(enemy) || !enemy.IsSpawned || !enemy.IsServer) continue;
            try
            {
                PlayerControllerB target = _earTargetHolder.GetValue(enemy) as PlayerControllerB;
                if (target == null || !RaptorCaptiveTargetRegistry.IsSwallowed(target)) continue;
                if (CancelEarExecution(enemy))
                    ReportSuppressed("active execution cancelled", (int)target.playerClientId);
            }
            catch (Exception e) { if (Time.time >= _nextSuppressionReportAt) { _nextSuppressionReportAt = Time.time + 5f; RaptorPlugin.Log.LogWarning("[CaptiveModCompat] Ear target reconciliation failed: " + RaptorPrivacy.Error(e)); } }
        }
    }
    /// <summary>
    /// Calls StopKillAnimationClientRpc(-1) through reflection, only on the server and for a
    /// spawned enemy. Returns whether the call completed; failures are logged under the shared
    /// throttle.
    /// </summary>
    private static bool CancelEarExecution(EnemyAI enemy)
    {
        if (!enemy.IsServer || !enemy.IsSpawned || _earStopClientRpc == null) return false;
        try { _earStopClientRpc.Invoke(enemy, new object[] { -1 }); return true; }
        catch (Exception e) { if (Time.time >= _nextSuppressionReportAt) { _nextSuppressionReportAt = Time.time + 5f; RaptorPlugin.Log.LogWarning("[CaptiveModCompat] Ear execution cancellation failed: " + RaptorPrivacy.Error(e)); } return false; }
    }
    /// <summary>
    /// Shares _nextSuppressionReportAt with the failure warnings, so at most one of these messages
    /// appears every 5 s. Events that arrive in between are still suppressed but are not logged.
    /// </summary>
    private static void ReportSuppressed(string reason, int index)
    {
        if (Time.time < _nextSuppressionReportAt) return;
        _nextSuppressionReportAt = Time.time + 5f;
        RaptorPlugin.Log.LogInfo("[CaptiveModCompat] The Ear " + reason + "; player index=" + index + ". " +
                                 "Normal noise investigation unchanged.");
    }
}
