/*
 * Uses Harmony to keep players swallowed by a raptor out of enemy targeting and contact while the
 * config option is on. The base EnemyAI line-of-sight methods get a transpiler that skips
 * swallowed players inside their loop, plus a postfix that clears a swallowed result. The
 * collision trigger gets a prefix that ignores swallowed players' colliders. PlayerIsTargetable
 * and OnCollideWithPlayer get prefixes on EnemyAI and on every loaded subclass that overrides
 * them. Install runs once. ScanForLateLoadedEnemyOverrides can be called again, throttled to every
 * 20 s, to pick up enemy types from assemblies loaded later; PatchedOverrides keeps a method from
 * being patched twice. Enabled is read on every call, so a config change takes effect without
 * repatching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRaptor;

internal static class RaptorCaptiveTargetingProtection
{
    private static readonly Harmony Patcher = new("LethalRaptor.CaptiveTargeting.v134");
    private static readonly HashSet<MethodBase> PatchedOverrides = new();
    private static float _nextOverrideScanAt;
    private static bool _coreInstalled;
    private static int _totalOverrides;

    /// <summary>
    /// A missing config entry counts as disabled.
    /// </summary>
    internal static bool Enabled => RaptorDevConfig.ProtectSwallowedPlayersFromEnemies?.Value ?? false;

    /// <summary>
    /// For a swallowed player, sets the result to false and returns false, skipping the original so
    /// the enemy sees the player as untargetable.
    /// </summary>
    private static bool AllowTargetability(PlayerControllerB __0, ref bool __result)
    {
        if (!Enabled || !RaptorCaptiveTargetRegistry.IsSwallowed(__0)) return true;
        __result = false;
        return false;
    }

    private static bool AllowPlayerCollision(Collider __0)
    {
        // The HasCaptives check skips the component lookups when nobody is swallowed. The player
        // is looked up on the collider itself or on its parents, and returning false for a
        // swallowed player skips the trigger handler.
        if (!Enabled || !RaptorCaptiveTargetRegistry.HasCaptives || __0 == null) return true;
        return !RaptorCaptiveTargetRegistry.IsSwallowed(__0.GetComponent<PlayerControllerB>() ?? __0.GetComponentInParent<PlayerControllerB>());
    }

    /// <summary>
    /// Catches any swallowed player still returned by a path the transpiler's loop filter does not
    /// cover.
    /// </summary>
    private static void CheckSightResult(ref PlayerControllerB? __result)
    {
        if (Enabled && RaptorCaptiveTargetRegistry.IsSwallowed(__result)) __result = null;
    }

    /// <summary>
    /// The player's camera is read right after a player is loaded from the array, and the last
    /// ldloc; ldc.i4.1; add; stloc sequence is taken as the loop increment. After the array load,
    /// the inserted code duplicates the player and calls the filter. A false result jumps to the
    /// original camera load with the player still on the stack. A true result pops the player and
    /// jumps to the increment, skipping that iteration's body. If either anchor is missing this
    /// throws, and Install logs the failure for that method only.
    /// </summary>
    private static IEnumerable<CodeInstruction> SkipCaptivesInSightLoop(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
    {
        var code = new List<CodeInstruction>(instructions);
        int cameraIndex = -1;
        for (int i = 1; i + 1 < code.Count; i++)
        {
            if (code[i].opcode == OpCodes.Ldelem_Ref && code[i + 1].opcode == OpCodes.Ldfld &&
                code[i + 1].operand is FieldInfo f && f.DeclaringType == typeof(PlayerControllerB) && f.Name == "gameplayCamera")
            {
                cameraIndex = i;
                break;
            }
        }
        int loopEnd = -1;
        // Starts at Count - 4 so that i + 3 stays in range, and searches backward, so the last
        // increment in the method is chosen.
        for (int i = code.Count - 4; i >= 0; i--)
        {
            if (code[i + 1].opcode == OpCodes.Ldc_I4_1 && code[i + 2].opcode == OpCodes.Add &&
                code[i + 3].opcode.Name.StartsWith("stloc", StringComparison.Ordinal) && code[i].opcode.Name.StartsWith("ldloc", StringComparison.Ordinal))
            {
                loopEnd = i;
                break;
            }
        }
        if (cameraIndex < 0 || loopEnd <= cameraIndex) throw new InvalidOperationException("V81 LOS loop shape changed: " + original.DeclaringType?.Name + "." + original.Name);
        var skipLocalLoad = generator.DefineLabel();
        var skipLoopTail = generator.DefineLabel();
        // Labels are attached before the insert. They move with their instruction objects, so the
        // skip-false branch lands on the original camera load that now follows the inserted code.
        AttachLabel(code[cameraIndex + 1], skipLocalLoad);
        AttachLabel(code[loopEnd], skipLoopTail);
        var filter = typeof(RaptorCaptiveTargetingProtection).GetMethod(nameof(IsExcludedSightCandidate), BindingFlags.NonPublic | BindingFlags.Static)!;
        code.InsertRange(cameraIndex + 1, new[]
        {
            new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Call, filter), new CodeInstruction(OpCodes.Brfalse, skipLocalLoad),
            new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Br, skipLoopTail)
        });
        return code;
    }

    private static void AttachLabel(CodeInstruction instruction, Label label)
    {
        // Reaches the public labels field of CodeInstruction by reflection and treats it as an
        // IList; if the field is missing this throws instead of silently leaving the label
        // unattached.
        var labels = typeof(CodeInstruction).GetField("labels")?.GetValue(instruction) as System.Collections.IList
                     ?? throw new MissingFieldException("Harmony CodeInstruction.labels");
        labels.Add(label);
    }

    private static bool IsExcludedSightCandidate(PlayerControllerB? player) => Enabled && RaptorCaptiveTargetRegistry.IsSwallowed(player);

    internal static void Install()
    {
        if (_coreInstalled) return;
        int patched = 0;
        var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        var resultPostfix = typeof(RaptorCaptiveTargetingProtection).GetMethod(nameof(CheckSightResult), BindingFlags.NonPublic | BindingFlags.Static)!;
        var loopTranspiler = typeof(RaptorCaptiveTargetingProtection).GetMethod(nameof(SkipCaptivesInSightLoop), BindingFlags.NonPublic | BindingFlags.Static)!;
        var collisionPrefix = typeof(RaptorCaptiveTargetingProtection).GetMethod(nameof(AllowPlayerCollision), BindingFlags.Static | BindingFlags.NonPublic)!;

        // Both sight methods get the same transpiler and postfix. Each failure is logged
        // separately and does not stop the rest.
        foreach (var name in new[] { nameof(EnemyAI.CheckLineOfSightForClosestPlayer), nameof(EnemyAI.CheckLineOfSightForPlayer) })
        {
            try
            {
                // SingleOrDefault throws if the name is overloaded; the catch logs that like any
                // other patch failure.
                var method = typeof(EnemyAI).GetMethods(flags).SingleOrDefault(m => m.Name == name);
                if (method == null || method.ReturnType != typeof(PlayerControllerB)) throw new MissingMethodException("EnemyAI." + name + " -> PlayerControllerB");
                Patcher.Patch(method, transpiler: new HarmonyMethod(loopTranspiler), postfix: new HarmonyMethod(resultPostfix));
                patched++;
            }
            catch (Exception error) { RaptorPlugin.Log.LogError("[CaptiveTargeting] " + name + " patch FAILED: " + RaptorPrivacy.Error(error)); }
        }
        try
        {
            var trigger = typeof(EnemyAICollisionDetect).GetMethod("OnTriggerStay", flags, null, new[] { typeof(Collider) }, null)
                          ?? throw new MissingMethodException("EnemyAICollisionDetect.OnTriggerStay(Collider)");
            Patcher.Patch(trigger, prefix: new HarmonyMethod(collisionPrefix));
            patched++;
        }
        catch (Exception error) { RaptorPlugin.Log.LogError("[CaptiveTargeting] collision forwarding patch FAILED: " + RaptorPrivacy.Error(error)); }
        // Marked installed even when some patches failed, so Install is not retried; the log
        // reports how many of the three core patches succeeded.
        _coreInstalled = true;
        ScanForLateLoadedEnemyOverrides(force: true);
        RaptorPlugin.Log.LogInfo($"[CaptiveTargeting] stage 1 installed core={patched}/3; vanilla/modded overrides={_totalOverrides}; per-captive registry and periodic stale-target cleanup active.");
    }

    internal static void ScanForLateLoadedEnemyOverrides(bool force = false)
    {
        // Non-forced calls run at most once every 20 seconds; Install forces the first scan.
        if (!_coreInstalled || (!force && Time.time < _nextOverrideScanAt)) return;
        _nextOverrideScanAt = Time.time + 20f;
        // DeclaredOnly with the exact (PlayerControllerB, bool, bool, bool) signature picks
        // EnemyAI's own declaration, which later serves as the reference base definition.
        var targetableSignature = typeof(EnemyAI).GetMethod(nameof(EnemyAI.PlayerIsTargetable), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
            null, new[] { typeof(PlayerControllerB), typeof(bool), typeof(bool), typeof(bool) }, null);
        var collisionSignature = typeof(EnemyAI).GetMethod(nameof(EnemyAI.OnCollideWithPlayer), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
            null, new[] { typeof(Collider) }, null);
        if (targetableSignature == null || collisionSignature == null)
        {
            RaptorPlugin.Log.LogError("[CaptiveTargeting] V81 EnemyAI targetability/contact signatures unavailable.");
            return;
        }
        var targetabilityPrefix = typeof(RaptorCaptiveTargetingProtection).GetMethod(nameof(AllowTargetability), BindingFlags.NonPublic | BindingFlags.Static)!;
        var collisionPrefix = typeof(RaptorCaptiveTargetingProtection).GetMethod(nameof(AllowPlayerCollision), BindingFlags.NonPublic | BindingFlags.Static)!;
        // The base methods go through PatchOne too, so they count toward _totalOverrides and are
        // recorded against repatching.
        PatchOne(targetableSignature, targetabilityPrefix);
        PatchOne(collisionSignature, collisionPrefix);
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            // On a partial load the types that did load are still scanned; any other failure skips
            // the whole assembly.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException loaded) { types = Array.FindAll(loaded.Types, t => t != null)!; }
            catch { continue; }
            foreach (var type in types)
            {
                if (type == typeof(EnemyAI) || !type.IsSubclassOf(typeof(EnemyAI))) continue;
                try
                {
                    var target = type.GetMethod(nameof(EnemyAI.PlayerIsTargetable), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(PlayerControllerB), typeof(bool), typeof(bool), typeof(bool) }, null);
                    // Comparing base definitions keeps only true overrides of EnemyAI's virtual,
                    // not unrelated methods that share the name and signature.
                    if (target != null && target.GetBaseDefinition() == targetableSignature.GetBaseDefinition()) PatchOne(target, targetabilityPrefix);
                    var collision = type.GetMethod(nameof(EnemyAI.OnCollideWithPlayer), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(Collider) }, null);
                    if (collision != null && collision.GetBaseDefinition() == collisionSignature.GetBaseDefinition()) PatchOne(collision, collisionPrefix);
                }
                catch (Exception error) { RaptorPlugin.Log.LogWarning("[CaptiveTargeting] checking override " + type.Name + ": " + RaptorPrivacy.Error(error)); }
            }
        }
    }

    private static void PatchOne(MethodInfo original, MethodInfo prefix)
    {
        // Abstract methods have no body to patch. Already-patched methods are skipped so repeated
        // scans do not stack prefixes. A failed patch is not recorded, so the next scan tries it
        // again.
        if (original.IsAbstract || PatchedOverrides.Contains(original)) return;
        try
        {
            Patcher.Patch(original, prefix: new HarmonyMethod(prefix));
            PatchedOverrides.Add(original);
            _totalOverrides++;
        }
        catch (Exception error) { RaptorPlugin.Log.LogWarning("[CaptiveTargeting] override patch failed " + original.DeclaringType?.Name + "." + original.Name + ": " + RaptorPrivacy.Error(error)); }
    }
}
