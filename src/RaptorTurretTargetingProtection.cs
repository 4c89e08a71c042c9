/*
 * Stops native turrets from targeting or shooting players that RaptorCaptiveTargetRegistry reports
 * as swallowed, by patching Turret through Harmony at runtime. Install applies four independent
 * patches. The player scan gets an IL rewrite plus a postfix, so captives are skipped and never
 * returned. Update and the target-switch client RPC both route through ClearCapturedLock to drop
 * existing locks. A second IL rewrite of Update passes each local-hit comparison through
 * AllowLocalTurretHit. Every patch checks Enabled when it runs, so turning the config entry off
 * restores native behaviour without unpatching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// Keeps swallowed players away from native turrets.
///
/// Stage 1 skips captives in the native player scan and filters its return
/// value. Stage 2 clears locks that already target a captive and guards the
/// local firing decision.
/// </summary>
internal static class RaptorTurretTargetingProtection
{
    /// <summary>
    /// Covers private turret members, which are read and written by reflection below.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Instance |
        BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// One Harmony instance owns every patch this class applies.
    /// </summary>
    private static readonly Harmony Patcher =
        new("LethalRaptor.CaptiveTurrets.v134");

    /// <summary>
    /// Each lookup yields null when the field is absent. ClearCapturedLock needs only TargetPlayer
    /// and skips any other field that is missing.
    /// </summary>
    private static readonly FieldInfo TargetPlayer =
        typeof(Turret).GetField("targetPlayerWithRotation", Fields);
    private static readonly FieldInfo TargetTransform =
        typeof(Turret).GetField("targetTransform", Fields);
    private static readonly FieldInfo HasLineOfSight =
        typeof(Turret).GetField("hasLineOfSight", Fields);
    private static readonly FieldInfo TargetingDeadPlayer =
        typeof(Turret).GetField("targetingDeadPlayer", Fields);
    private static readonly FieldInfo WasTargetingLastFrame =
        typeof(Turret).GetField("wasTargetingPlayerLastFrame", Fields);
    private static readonly FieldInfo LostLineOfSightTimer =
        typeof(Turret).GetField("lostLOSTimer", Fields);
    private static readonly FieldInfo TurretModeField =
        typeof(Turret).GetField("turretMode", Fields);

    /// <summary>
    /// Set on the first Install call, before any patching, so later calls return at once even if
    /// some stages failed.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Time.time before which clear messages are not logged again.
    /// </summary>
    private static float _nextClearReportAt;

    /// <summary>
    /// False when the config entry is missing as well as when it is off.
    /// </summary>
    internal static bool Enabled =>
        RaptorDevConfig.ProtectSwallowedPlayersFromTurrets?.Value == true;

    /// <summary>
    /// Static and taking one player, so the injected IL can call it with the scan's player local
    /// already on the stack.
    /// </summary>
    private static bool IsExcluded(PlayerControllerB candidate) =>
        Enabled && RaptorCaptiveTargetRegistry.IsSwallowed(candidate);

    /// <summary>
    /// Rewrites the turret's player scan so that a hit whose player is excluded skips that hit's
    /// native target handling and moves on to the next hit. If either anchor pattern is not found
    /// it throws, and Install logs the scan stage as failed.
    /// </summary>
    private static IEnumerable<CodeInstruction> SkipCaptivesInTurretScan(
        IEnumerable<CodeInstruction> instructions,
        ILGenerator generator,
        MethodBase original)
    {
        var code = new List<CodeInstruction>(instructions);

        // The "player = ...GetComponent<PlayerControllerB>()" store that is
        // immediately read back.
        int getComponent = -1;
        // Starts at 1 and stops one short of the end so the neighbours i-1 and i+1 can be read. It
        // takes the first GetComponent<PlayerControllerB> result that is stored to local 3 and
        // read straight back.
        for (int i = 1; i + 1 < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Stloc_3 ||
                code[i - 1].opcode != OpCodes.Callvirt ||
                code[i - 1].operand is not MethodInfo { Name: "GetComponent" } getter ||
                getter.ReturnType != typeof(PlayerControllerB) ||
                code[i + 1].opcode != OpCodes.Ldloc_3)
            {
                continue;
            }
            getComponent = i;
            break;
        }

        // End of this hit's native target block: "++num;".
        int loopEnd = -1;
        // Searches only past that store, taking the first increment of local 2 by one as the end
        // of the hit's block.
        for (int i = getComponent + 2; i + 3 < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Ldloc_2 ||
                code[i + 1].opcode != OpCodes.Ldc_I4_1 ||
                code[i + 2].opcode != OpCodes.Add ||
                code[i + 3].opcode != OpCodes.Stloc_2)
            {
                continue;
            }
            loopEnd = i;
            break;
        }

        // Throwing makes Patch fail, so no code is injected into IL whose shape is unknown.
        if (getComponent < 0 || loopEnd < 0)
            throw new InvalidOperationException(
                "V81 turret ray loop shape changed: " + original.Name);

        var storeLabel = generator.DefineLabel();
        var continueLabel = generator.DefineLabel();
        // Labels are attached to the instruction objects, so they stay correct after InsertRange
        // shifts the indices. The first marks the native read-back of the player and the second
        // marks the increment.
        AttachLabel(code[getComponent + 1], storeLabel);
        AttachLabel(code[loopEnd], continueLabel);

        // The injected sequence loads the player and calls IsExcluded. On false it branches to the
        // native read-back; on true it jumps to the increment.
        var method = typeof(RaptorTurretTargetingProtection).GetMethod(
            nameof(IsExcluded), BindingFlags.Static | BindingFlags.NonPublic);

        // Placed after the native assignment: a captive jumps straight to the
        // end of this hit's block.
        code.InsertRange(getComponent + 1,
        [
            new CodeInstruction(OpCodes.Ldloc_3),
            new CodeInstruction(OpCodes.Call, method),
            new CodeInstruction(OpCodes.Brfalse, storeLabel),
            new CodeInstruction(OpCodes.Br, continueLabel),
        ]);
        return code;
    }

    /// <summary>
    /// Postfix on the same scan: a swallowed player that the method still returns is replaced by
    /// null.
    /// </summary>
    private static void FilterTurretScanResult(ref PlayerControllerB __result)
    {
        if (IsExcluded(__result))
            __result = null;
    }

    /// <summary>
    /// Rewrites Turret.Update so each comparison of the scan result with the local player passes
    /// through AllowLocalTurretHit before the native branch uses it.
    /// </summary>
    private static IEnumerable<CodeInstruction> GuardLocalTurretDamage(
        IEnumerable<CodeInstruction> instructions,
        MethodBase original)
    {
        var code = new List<CodeInstruction>(instructions);
        var gates = new List<int>();

        // "CheckForPlayersInLineOfSight(...) ==
        // GameNetworkManager.Instance.localPlayerController". Two such gates
        // exist: normal fire and berserk fire.
        for (int i = 3; i + 1 < code.Count; i++)
        {
            // Matches an op_Equality on UnityEngine.Object whose operands come from the scan call
            // three instructions back and from the localPlayerController field one back. The
            // instruction in between is not checked.
            if (code[i].opcode != OpCodes.Call ||
                code[i].operand is not MethodInfo { Name: "op_Equality",
                    DeclaringType: var equalityType } ||
                equalityType != typeof(UnityEngine.Object) ||
                code[i - 3].opcode != OpCodes.Call ||
                code[i - 3].operand is not MethodInfo
                {
                    DeclaringType: var senderType,
                    Name: "CheckForPlayersInLineOfSight",
                } ||
                senderType != typeof(Turret) ||
                code[i - 1].opcode != OpCodes.Ldfld ||
                code[i - 1].operand is not FieldInfo
                {
                    DeclaringType: var managerType, Name: "localPlayerController",
                } || managerType != typeof(GameNetworkManager))
            {
                continue;
            }
            gates.Add(i);
        }

        // Exactly two matches are required, one for normal fire and one for berserk fire. Any
        // other count throws, so Install logs the firing stage as failed.
        if (gates.Count != 2)
            throw new InvalidOperationException(
                $"V81 turret fire checks changed: {original.Name} has " +
                $"{gates.Count}/2 gates");

        var method = typeof(RaptorTurretTargetingProtection).GetMethod(
            nameof(AllowLocalTurretHit), BindingFlags.Static | BindingFlags.NonPublic);
        // Inserting from the last gate backwards keeps the earlier recorded indices valid. Each
        // call sits right after op_Equality: it consumes that bool and leaves the filtered bool on
        // the stack.
        for (int i = gates.Count - 1; i >= 0; i--)
        {
            code.Insert(gates[i] + 1,
                new CodeInstruction(OpCodes.Call, method));
        }
        return code;
    }

    /// <summary>
    /// A false comparison is returned unchanged. A true one becomes false only when protection is
    /// on, captives exist and the local player is swallowed.
    /// </summary>
    private static bool AllowLocalTurretHit(bool isLocalHit)
    {
        if (!isLocalHit || !Enabled || !RaptorCaptiveTargetRegistry.HasCaptives)
            return isLocalHit;

        return !RaptorCaptiveTargetRegistry.IsSwallowed(
            StartOfRound.Instance?.localPlayerController);
    }

    /// <summary>
    /// Registered as both prefix and postfix of Update, so a captive lock is cleared before the
    /// native update reads it and again after the update may have set one.
    /// </summary>
    private static void CheckTurretUpdate(Turret __instance) =>
        ClearCapturedLock(__instance);

    /// <summary>
    /// Postfix on the target-switch client RPC, clearing a captive lock as soon as the RPC assigns
    /// it.
    /// </summary>
    private static void CheckTargetSwitchRpc(Turret __instance) =>
        ClearCapturedLock(__instance);

    /// <summary>
    /// Clears captive locks on every turret right after the captive roster
    /// changes.
    /// </summary>
    internal static void ClearStaleTargetsOnRosterChange()
    {
        if (!Enabled || !RaptorCaptiveTargetRegistry.HasCaptives) return;
        // Searches the scene for every Turret on each call; null entries are skipped.
        var turrets = UnityEngine.Object.FindObjectsOfType<Turret>();
        for (int i = 0; i < turrets.Length; i++)
            if (turrets[i] != null) ClearCapturedLock(turrets[i]);
    }

    /// <summary>
    /// Does nothing unless the turret's current target is excluded. Otherwise it resets the lock
    /// fields one by one, skipping any that were not found. On a spawned server it also sends the
    /// native client RPCs that remove the target and set mode 0.
    /// </summary>
    private static void ClearCapturedLock(Turret turret)
    {
        if (!Enabled || !RaptorCaptiveTargetRegistry.HasCaptives ||
            turret == null || TargetPlayer == null ||
            TargetPlayer.GetValue(turret) is not PlayerControllerB target ||
            !IsExcluded(target)) return;

        TargetPlayer.SetValue(turret, null);
        TargetTransform?.SetValue(turret, null);
        HasLineOfSight?.SetValue(turret, false);
        TargetingDeadPlayer?.SetValue(turret, false);
        WasTargetingLastFrame?.SetValue(turret, false);
        LostLineOfSightTimer?.SetValue(turret, 0f);
        // Enum.ToObject builds a value of the field's own enum type from the underlying value 0.
        if (TurretModeField != null)
            TurretModeField.SetValue(turret,
                Enum.ToObject(TurretModeField.FieldType, 0));

        if (turret.IsSpawned && turret.IsServer)
        {
            turret.RemoveTargetedPlayerClientRpc();
            turret.SetToModeClientRpc(0);
        }

        // Logs at most once every five seconds. A clear at Time.time 10 logs and sets the next
        // allowed time to 15, so clears before then stay silent.
        if (Time.time >= _nextClearReportAt)
        {
            _nextClearReportAt = Time.time + 5f;
            RaptorPlugin.Log.LogInfo(
                $"[CaptiveTurrets] cleared captive player={target.playerClientId} " +
                $"target on turret={turret.name}; server={turret.IsServer}");
        }
    }

    /// <summary>
    /// Adds the label through reflection on CodeInstruction's labels field. If that field cannot be
    /// read as a list it throws, which fails the transpiler that called it.
    /// </summary>
    private static void AttachLabel(CodeInstruction instruction, Label label)
    {
        var labels = typeof(CodeInstruction).GetField("labels")
            ?.GetValue(instruction) as System.Collections.IList;
        if (labels == null)
            throw new MissingFieldException("Harmony CodeInstruction.labels");
        labels.Add(label);
    }

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        // Missing fields are only reported and patching still goes ahead; without TargetPlayer,
        // ClearCapturedLock does nothing.
        if (TargetPlayer == null || TargetTransform == null || TurretModeField == null)
            RaptorPlugin.Log.LogError(
                "[CaptiveTurrets] V81 target/transform/mode fields unavailable; lock cleanup may be incomplete.");
        // Counts how many of the four stages below succeed, for the summary log.
        int stages = 0;

        // Looked up by exact parameter lists. A missing overload yields null and fails only its
        // own stage.
        var scan = typeof(Turret).GetMethod("CheckForPlayersInLineOfSight",
            Fields, null, [typeof(float), typeof(bool)], null);
        var update = typeof(Turret).GetMethod("Update", Fields, null,
            Type.EmptyTypes, null);
        var targetRpc = typeof(Turret).GetMethod("SwitchTargetedPlayerClientRpc",
            Fields, null, [typeof(int), typeof(bool)], null);
        var own = typeof(RaptorTurretTargetingProtection);
        MethodInfo Method(string name) => own.GetMethod(name,
            BindingFlags.Static | BindingFlags.NonPublic)!;

        try
        {
            // The return type is checked because the postfix writes a PlayerControllerB through
            // ref __result.
            if (scan == null || scan.ReturnType != typeof(PlayerControllerB))
                throw new MissingMethodException(
                    "Turret.CheckForPlayersInLineOfSight(float,bool)");
            Patcher.Patch(scan,
                postfix: new HarmonyMethod(Method(nameof(FilterTurretScanResult))),
                transpiler: new HarmonyMethod(Method(nameof(SkipCaptivesInTurretScan))));
            stages++;
        }
        catch (Exception e)
        {
            RaptorPlugin.Log.LogError(
                $"[CaptiveTurrets] turret acquisition patch FAILED: {RaptorPrivacy.Error(e)}");
        }

        try
        {
            if (update == null) throw new MissingMethodException("Turret.Update()");
            Patcher.Patch(update,
                prefix: new HarmonyMethod(Method(nameof(CheckTurretUpdate))),
                postfix: new HarmonyMethod(Method(nameof(CheckTurretUpdate))));
            stages++;
        }
        catch (Exception e)
        {
            RaptorPlugin.Log.LogError(
                $"[CaptiveTurrets] existing-lock patch FAILED: {RaptorPrivacy.Error(e)}");
        }

        try
        {
            // Update is patched again in a separate call, so this transpiler is counted and logged
            // apart from the lock-clearing patches.
            if (update == null) throw new MissingMethodException("Turret.Update()");
            Patcher.Patch(update,
                transpiler: new HarmonyMethod(Method(nameof(GuardLocalTurretDamage))));
            stages++;
        }
        catch (Exception e)
        {
            RaptorPlugin.Log.LogError(
                $"[CaptiveTurrets] turret firing safeguard FAILED: {RaptorPrivacy.Error(e)}");
        }

        try
        {
            if (targetRpc == null)
                throw new MissingMethodException(
                    "Turret.SwitchTargetedPlayerClientRpc(int,bool)");
            Patcher.Patch(targetRpc,
                postfix: new HarmonyMethod(Method(nameof(CheckTargetSwitchRpc))));
            stages++;
        }
        catch (Exception e)
        {
            RaptorPlugin.Log.LogError(
                $"[CaptiveTurrets] target RPC safeguard FAILED: {RaptorPrivacy.Error(e)}");
        }

        RaptorPlugin.Log.LogInfo(
            $"[CaptiveTurrets] stage 2 patches installed={stages}/4; " +
            "vanilla ray scan, native lock removal, and normal/berserk damage guards.");
    }
}
