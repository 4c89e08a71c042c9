/*
 * Lets a raptor give birth to an adult Giant Kiwi through the game's own enemy spawn, then marks
 * that newborn so its native nest and egg creation is skipped. InstallHooks patches GiantKiwiAI
 * through reflection, and SpawnAdult refuses to run until those patches exist. Each spawn takes a
 * snapshot of the network object IDs first, so the newborn can be found as an ID that was not
 * there before. If the result cannot be confirmed, the attempt is kept per raptor and blocks every
 * later spawn for that raptor. ReconcilePending later despawns a late-found newborn or gives up
 * after the recovery window, and either way the raptor is then free to spawn again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace LethalRaptor {
    /// <summary>
    /// Server-side spawn coordinator with static state that lasts for the whole process; the hook
    /// flags are set once and never reset.
    /// </summary>
    internal static class RaptorSapsuckerBirth
    {
        /// <summary>
        /// Set only after both nest and egg prefixes are applied; while it is false, CanSpawnAdult
        /// and SpawnAdult refuse to spawn.
        /// </summary>
        private static bool _hooksInstalled;
        /// <summary>
        /// Tracks only the optional Update prefix and postfix; a failure there leaves the nest
        /// hooks and _hooksInstalled in place.
        /// </summary>
        private static bool _nativeUpdateHookInstalled;
        /// <summary>
        /// A ConditionalWeakTable does not keep a raptor alive, so an entry disappears along with a
        /// destroyed raptor without explicit cleanup; at most one pending attempt exists per
        /// raptor.
        /// </summary>
        private static readonly ConditionalWeakTable<RaptorAI, UnconfirmedNativeBirth>
            UnconfirmedBirths = new ConditionalWeakTable<RaptorAI, UnconfirmedNativeBirth>();

        /// <summary>
        /// Evidence gathered for one spawn call whose outcome could not yet be tied to a single
        /// network object.
        /// </summary>
        private sealed class UnconfirmedNativeBirth
        {
            /// <summary>
            /// IDs that were spawned before the call, so any kiwi whose ID is in this set is never
            /// treated as the newborn.
            /// </summary>
            internal readonly HashSet<ulong> Before;
            internal readonly EnemyType ExpectedType;
            internal readonly Vector3 Position;
            internal readonly double StartedAt;
            /// <summary>
            /// ulong.MaxValue means no exact newborn ID is known yet; ExactReference skips the ID
            /// lookup while it holds that value.
            /// </summary>
            internal ulong ExactId = ulong.MaxValue;
            /// <summary>
            /// Stays null when the spawn call threw before returning; ReconcilePending uses its
            /// presence only to choose which log message to write on expiry.
            /// </summary>
            internal NetworkObjectReference? Reference;
            internal string Reason = "native spawn returned no confirmed newborn";
            /// <summary>
            /// Sticky flag: once any candidate has been seen, the attempt no longer expires quietly
            /// and stays uncertain.
            /// </summary>
            internal bool SawPossibleAdult;
            internal double NextWarningAt;

            internal UnconfirmedNativeBirth(HashSet<ulong> before, EnemyType expectedType, Vector3 position,
                double startedAt)
            {
                Before = before;
                ExpectedType = expectedType;
                Position = position;
                StartedAt = startedAt;
                // The first throttled warning comes 8 seconds after the start; for example, an
                // attempt started at 100.0 first warns at 108.0.
                NextWarningAt = startedAt + 8.0;
            }
        }

        /// <summary>
        /// These reflection handles are null when the member is absent; InstallHooks only logs a
        /// warning when the threat-response method is missing, and the fields are exposed for use
        /// outside this class.
        /// </summary>
        internal static readonly MethodInfo NativeReactToAttack = typeof(GiantKiwiAI).GetMethod(
            "ReactToThreatAttack", BindingFlags.Instance | BindingFlags.NonPublic, null,
            new[] { typeof(IVisibleThreat), typeof(bool) }, null);
        internal static readonly FieldInfo NativeWatchingThreat = typeof(GiantKiwiAI).GetField("watchingThreat",
            BindingFlags.Instance | BindingFlags.NonPublic);
        internal static readonly FieldInfo NativeAttackingThreat = typeof(GiantKiwiAI).GetField("attackingThreat",
            BindingFlags.Instance | BindingFlags.NonPublic);
        internal static readonly FieldInfo NativeAttackDelay = typeof(GiantKiwiAI).GetField("behaviourTimer",
            BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool HooksInstalled
        {
            get { return _hooksInstalled; }
        }

        internal static bool NativeUpdateHookInstalled
        {
            get { return _nativeUpdateHookInstalled; }
        }

        /// <summary>
        /// Does nothing after the first success; a failure before the nest patches complete leaves
        /// the flag false, so a later call tries again.
        /// </summary>
        internal static void InstallHooks()
        {
            if (_hooksInstalled) return;
            try
            {
                // Tries both known Harmony assembly names first, then scans loaded assemblies so
                // that any name that hosts HarmonyLib types still resolves.
                Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony", false)
                    ?? Type.GetType("HarmonyLib.Harmony, 0Harmony20", false);
                Type methodType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", false)
                    ?? Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony20", false);
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (harmonyType == null) harmonyType = assembly.GetType("HarmonyLib.Harmony", false);
                    if (methodType == null) methodType = assembly.GetType("HarmonyLib.HarmonyMethod", false);
                }
                if (harmonyType == null || methodType == null)
                    throw new InvalidOperationException("BepInEx Harmony runtime unavailable.");
                // The string is the Harmony instance ID that the patches are registered under.
                object harmony = Activator.CreateInstance(harmonyType,
                    "LethalRaptor.RaptorBornSapsucker.v2");
                // Picks the instance Patch overload whose first parameter is MethodBase; its later
                // parameters are filled positionally or by name below.
                MethodInfo patch = harmonyType.GetMethods(BindingFlags.Instance | BindingFlags.Public).First(
                    m => m.Name == "Patch" && m.GetParameters().Length >= 2
                        && m.GetParameters()[0].ParameterType == typeof(MethodBase));
                // Both native methods get the same prefix, so a marked newborn neither relocates
                // its nest nor creates eggs.
                string[] methodNames = { "SpawnBirdNest", "SpawnNestEggs" };
                foreach (string methodName in methodNames)
                {
                    MethodInfo target = typeof(GiantKiwiAI).GetMethod(methodName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new MissingMethodException("GiantKiwiAI." + methodName);
                    MethodInfo guard = typeof(RaptorSapsuckerBirth).GetMethod("AllowNativeNestForUnmarked",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    // Slot 1 receives the prefix and every other optional slot stays null, so only
                    // a prefix is attached to these targets.
                    object[] args = new object[patch.GetParameters().Length];
                    args[0] = target;
                    args[1] = Activator.CreateInstance(methodType, guard);
                    patch.Invoke(harmony, args);
                }
                // Set before the optional Update hook, so the nest guarding still counts as
                // installed if that second step fails.
                _hooksInstalled = true;

                try
                {
                    // The Update hooks exist to work with these threat fields, so a missing field
                    // throws into the warning path and no Update patch is made.
                    if (NativeWatchingThreat == null || NativeAttackingThreat == null)
                        throw new MissingFieldException("GiantKiwiAI", "watchingThreat/attackingThreat");
                    MethodInfo update = typeof(GiantKiwiAI).GetMethod("Update",
                        BindingFlags.Instance | BindingFlags.Public)
                        ?? throw new MissingMethodException("GiantKiwiAI.Update");
                    MethodInfo before = typeof(RaptorSapsuckerBirth).GetMethod("BeforeNativeUpdate",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    MethodInfo after = typeof(RaptorSapsuckerBirth).GetMethod("AfterNativeUpdate",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    ParameterInfo[] parameters = patch.GetParameters();
                    object[] args = new object[parameters.Length];
                    args[0] = update;
                    // The prefix and postfix slots are found by parameter name rather than
                    // position, and slot 0 must stay the target, so any index below 1 is rejected.
                    int prefixIndex = Array.FindIndex(parameters, q => q.Name == "prefix");
                    int postfixIndex = Array.FindIndex(parameters, q => q.Name == "postfix");
                    if (prefixIndex < 1 || postfixIndex < 1)
                        throw new MissingMethodException("Harmony.Patch(prefix,postfix)");
                    args[prefixIndex] = Activator.CreateInstance(methodType, before);
                    args[postfixIndex] = Activator.CreateInstance(methodType, after);
                    patch.Invoke(harmony, args);
                    // Only reached when the Update patch applied without throwing.
                    _nativeUpdateHookInstalled = true;
                    RaptorPlugin.Log.LogInfo(
                        "[SapsuckerBirth] v0.1.110 native melee target recovery + attack animation diagnostics installed; individual raptor-born adults only.");
                }
                catch (Exception animationFailure)
                {
                    RaptorPlugin.Log.LogWarning(
                        "[SapsuckerBirth] native animation observer hook unavailable (marker Update fallback remains): "
                        + RaptorPrivacy.Error(animationFailure));
                }
                RaptorPlugin.Log.LogInfo(
                    "[SapsuckerBirth] per-instance marker hooks installed: all unmarked natural GiantKiwiAI run native nest and egg creation.");
                // A missing threat-response method does not block births; it is only reported.
                if (NativeReactToAttack == null)
                    RaptorPlugin.Log.LogWarning(
                        "[SapsuckerBirth] V81 native threat-response method unavailable; born adults will remain on unmodified combat logic.");
            }
            catch (Exception ex)
            {
                // Do not fall back to a replacement nest or egg duplicate.
                RaptorPlugin.Log.LogError(
                    "[SapsuckerBirth] cannot safely prevent native nest relocation/egg duplication: "
                    + RaptorPrivacy.Error(ex));
            }
        }

        /// <summary>
        /// Harmony prefix with a void return, so native Update always runs; only marked kiwis are
        /// touched, and their watched threat is recovered before the frame's logic.
        /// </summary>
        private static void BeforeNativeUpdate(GiantKiwiAI __instance)
        {
            if (__instance == null) return;
            RaptorBornSapsuckerMarker marker = __instance.GetComponent<RaptorBornSapsuckerMarker>();
            if (marker != null) marker.RecoverNativeWatchedThreat(__instance);
        }

        /// <summary>
        /// Postfix counterpart: after native Update has run, a marked kiwi reports its attack
        /// animation state.
        /// </summary>
        private static void AfterNativeUpdate(GiantKiwiAI __instance)
            {
                if (__instance == null) return;
                RaptorBornSapsuckerMarker marker = __instance.GetComponent<RaptorBornSapsuckerMarker>();
                if (marker != null) marker.ReportNativeAttackAnimation(__instance);
            }

            /// <summary>
            /// Harmony skips the original method when a bool prefix returns false, so native nest
            /// or egg creation runs only for null or unmarked kiwis.
            /// </summary>
            private static bool AllowNativeNestForUnmarked(GiantKiwiAI __instance)
        {
            return __instance == null || __instance.GetComponent<RaptorBornSapsuckerMarker>() == null;
        }

        /// <summary>
        /// Cheap readiness check for callers: lookup exceptions are swallowed and treated as not
        /// able to spawn.
        /// </summary>
        internal static bool CanSpawnAdult()
        {
            if (!HooksInstalled) return false;
            try { return FindOriginalEnemyType() != null; }
            catch { return false; }
        }

        /// <summary>
        /// Returns the first EnemyType whose prefab carries GiantKiwiAI, checking the current
        /// level's outside list, then its daytime list, then every loaded EnemyType asset.
        /// </summary>
        private static EnemyType FindOriginalEnemyType()
        {
            RoundManager manager = RoundManager.Instance;
            if (manager != null && manager.currentLevel != null)
            {
                foreach (SpawnableEnemyWithRarity spawn in manager.currentLevel.OutsideEnemies)
                    if (spawn?.enemyType != null && spawn.enemyType.enemyPrefab != null
                        && spawn.enemyType.enemyPrefab.GetComponent<GiantKiwiAI>() != null) return spawn.enemyType;
                foreach (SpawnableEnemyWithRarity spawn in manager.currentLevel.DaytimeEnemies)
                    if (spawn?.enemyType != null && spawn.enemyType.enemyPrefab != null
                        && spawn.enemyType.enemyPrefab.GetComponent<GiantKiwiAI>() != null) return spawn.enemyType;
            }

            // This fallback finds the type even when the current level does not list it as a
            // spawnable enemy.
            foreach (EnemyType type in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (type != null && type.enemyPrefab != null && type.enemyPrefab.GetComponent<GiantKiwiAI>() != null)
                    return type;
            return null;
        }

        /// <summary>
        /// True while an earlier attempt for this raptor is unresolved, which SpawnAdult uses to
        /// refuse a second native spawn.
        /// </summary>
        internal static bool HasUnconfirmedBirth(RaptorAI raptor)
        {
            UnconfirmedNativeBirth ignored;
            return raptor != null && UnconfirmedBirths.TryGetValue(raptor, out ignored);
        }

        /// <summary>
        /// Copies the keys so later spawns do not change the snapshot; without a SpawnManager the
        /// set is empty, which makes every spawned kiwi look new.
        /// </summary>
        private static HashSet<ulong> SnapshotIds(NetworkManager manager)
        {
            return manager.SpawnManager != null
                ? new HashSet<ulong>(manager.SpawnManager.SpawnedObjects.Keys)
                : new HashSet<ulong>();
        }

        /// <summary>
        /// A candidate must be spawned, absent from the pre-spawn snapshot, carry GiantKiwiAI and,
        /// when requireNear is set, sit within 8 units of the chosen birth point.
        /// </summary>
        private static bool IsExpectedNewborn(NetworkObject obj,
            UnconfirmedNativeBirth attempt, bool requireNear = true)
        {
            if (obj == null || !obj.IsSpawned || attempt.Before.Contains(obj.NetworkObjectId)) return false;
            GiantKiwiAI kiwi = obj.GetComponent<GiantKiwiAI>();
            if (kiwi == null) return false;
            // A kiwi with no enemyType is still accepted; only a different, non-null type rules it
            // out.
            if (kiwi.enemyType != null && kiwi.enemyType != attempt.ExpectedType) return false;
            if (!requireNear) return true;
            // Example: birth point (0,0,0), kiwi at (3,0,4) gives distance 5 and is accepted; a
            // kiwi at (6,0,8) gives 10 and is rejected; NaN is rejected.
            float distance = Vector3.Distance(obj.transform.position, attempt.Position);
            return !float.IsNaN(distance) && distance <= 8.0f;
        }

        /// <summary>
        /// Scans every spawned network object; the result can hold zero, one or several matches,
        /// and callers decide what each count means.
        /// </summary>
        private static List<NetworkObject> FindNewbornCandidates(RaptorAI raptor,
            UnconfirmedNativeBirth attempt, bool requireNear = true)
        {
            var result = new List<NetworkObject>();
            if (raptor.NetworkManager == null || raptor.NetworkManager.SpawnManager == null) return result;
            foreach (KeyValuePair<ulong, NetworkObject> entry in raptor.NetworkManager.SpawnManager.SpawnedObjects)
            {
                NetworkObject obj = entry.Value;
                if (IsExpectedNewborn(obj, attempt, requireNear)) result.Add(obj);
            }
            return result;
        }

        /// <summary>
        /// Resolves the newborn from hard evidence only: first the reference returned by the spawn
        /// call, then a recorded exact ID.
        /// </summary>
        private static NetworkObject ExactReference(RaptorAI raptor, UnconfirmedNativeBirth attempt)
        {
            if (raptor.NetworkManager == null || raptor.NetworkManager.SpawnManager == null) return null;
            NetworkObject obj;
            // Distance is not checked here, so a confirmed newborn that has already walked away is
            // still recognised.
            if (attempt.Reference.HasValue && attempt.Reference.Value.TryGet(out obj, null)
                && obj != null && IsExpectedNewborn(obj, attempt, false)) return obj;
            if (attempt.ExactId != ulong.MaxValue
                && raptor.NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(attempt.ExactId, out obj)
                && obj != null && IsExpectedNewborn(obj, attempt, false)) return obj;
            return null;
        }

        /// <summary>
        /// Returns true when nothing remains spawned, including a null or already despawned object,
        /// so callers can report a confirmed failure.
        /// </summary>
        private static bool TryRollbackNativeObject(NetworkObject created,
            out string reason)
        {
            reason = "";
            if (created == null || !created.IsSpawned) return true;
            try
            {
                // Despawn(true) also destroys the object; IsSpawned is checked afterwards because
                // a return without an exception does not by itself prove removal.
                created.Despawn(true);
                if (!created.IsSpawned) return true;
                reason = "NGO Despawn returned but object remains spawned";
            }
            catch (Exception ex)
            {
                reason = RaptorPrivacy.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Stores the attempt for this raptor, which makes later SpawnAdult calls return Uncertain
        /// until ReconcilePending clears it.
        /// </summary>
        private static RaptorSapsuckerBirthRecoveryRules.Outcome RetainUncertainty(RaptorAI raptor,
            UnconfirmedNativeBirth attempt, string reason)
        {
            attempt.Reason = reason;
            UnconfirmedNativeBirth ignored;
            // ConditionalWeakTable.Add throws on an existing key, so an existing entry is kept and
            // only the passed attempt's reason is updated.
            if (!UnconfirmedBirths.TryGetValue(raptor, out ignored)) UnconfirmedBirths.Add(raptor, attempt);
            RaptorPlugin.Log.LogWarning("[SapsuckerBirth] UNCERTAIN raptor=" + raptor.NetworkObjectId
                + ": " + reason + "; "
                + "never issuing a duplicate native spawn; incubation animation may finish independently.");
            return RaptorSapsuckerBirthRecoveryRules.Outcome.Uncertain;
        }

        /// <summary>
        /// Server-only birth, tried once per call; spawnedId is set only on Success.
        /// </summary>
        internal static RaptorSapsuckerBirthRecoveryRules.Outcome SpawnAdult(RaptorAI raptor,
            out ulong spawnedId)
        {
            spawnedId = ulong.MaxValue;
            if (raptor == null || raptor.isEnemyDead || raptor.NetworkManager == null
                || !raptor.NetworkManager.IsServer)
                return RaptorSapsuckerBirthRecoveryRules.Outcome.ConfirmedFailure;
            // A pending attempt is checked before the hook state so that no second native spawn
            // can ever stack on an unresolved one.
            if (HasUnconfirmedBirth(raptor)) return RaptorSapsuckerBirthRecoveryRules.Outcome.Uncertain;
            if (!_hooksInstalled) return RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable;

            RoundManager manager = RoundManager.Instance;
            EnemyType type;
            try { type = FindOriginalEnemyType(); }
            catch (Exception ex)
            {
                RaptorPlugin.Log.LogWarning(
                    "[SapsuckerBirth] original native enemy type lookup failed before spawning: "
                    + RaptorPrivacy.Error(ex));
                return RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable;
            }
            if (manager == null || type == null || raptor.NetworkManager.SpawnManager == null)
            {
                RaptorPlugin.Log.LogWarning(
                    "[SapsuckerBirth] native EnemyType/manager unavailable before spawn; no spawn attempted.");
                return RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable;
            }

            // Example: raptor at (10,0,5) facing +Z gives desired (10,0,7.5); a NavMesh point
            // within 4 units, filtered by the kiwi's size mask, replaces it when found.
            Vector3 desired = raptor.transform.position + raptor.transform.forward * 2.5f;
            Vector3 safe = desired;
            try
            {
                int mask = manager.GetLayermaskForEnemySizeLimit(type, false, -1);
                NavMeshHit hit;
                // With no NavMesh hit the raw desired point is kept and the spawn still goes
                // ahead.
                if (NavMesh.SamplePosition(desired, out hit, 4.0f, mask)) safe = hit.position;
                else RaptorPlugin.Log.LogWarning(
                    "[SapsuckerBirth] no nearby NavMesh; preserving indoor birth position.");
            }
            catch (Exception ex)
            {
                RaptorPlugin.Log.LogWarning(
                    "[SapsuckerBirth] pre-spawn NavMesh validation failed; no native spawn attempted: "
                    + RaptorPrivacy.Error(ex));
                return RaptorSapsuckerBirthRecoveryRules.Outcome.ConfirmedFailure;
            }

            // The snapshot must be taken before the spawn call, because newborn detection depends
            // on the difference between before and after.
            HashSet<ulong> before;
            try { before = SnapshotIds(raptor.NetworkManager); }
            catch (Exception ex)
            {
                RaptorPlugin.Log.LogWarning(
                    "[SapsuckerBirth] cannot snapshot native NGO registry; not spawning: "
                    + RaptorPrivacy.Error(ex));
                return RaptorSapsuckerBirthRecoveryRules.Outcome.ConfirmedFailure;
            }
            // The attempt records the resolved birth point, so distance checks are measured from
            // where the kiwi was actually placed.
            var attempt = new UnconfirmedNativeBirth(before, type, safe, Time.timeAsDouble);
            NetworkObject created = null;
            try
            {
                NetworkObjectReference spawnReference = manager.SpawnEnemyGameObject(safe,
                    raptor.transform.eulerAngles.y, -1, type);
                attempt.Reference = spawnReference;
                // Tries the returned reference first; the scan below runs only when that reference
                // cannot be resolved straight away.
                created = ExactReference(raptor, attempt);
                if (created == null)
                {
                    ulong uniqueId;
                    // Collects the IDs of nearby new kiwis; only a Unique choice is accepted, and
                    // any other choice is retained as uncertain instead of guessed.
                    var candidates = FindNewbornCandidates(raptor, attempt);
                    var ids = new HashSet<ulong>();
                    foreach (NetworkObject candidate in candidates) ids.Add(candidate.NetworkObjectId);
                    RaptorSapsuckerBirthRecoveryRules.CandidateResult choice =
                        RaptorSapsuckerBirthRecoveryRules.ChooseImmediateCandidate(ids,
                            ulong.MaxValue, out uniqueId);
                    if (choice == RaptorSapsuckerBirthRecoveryRules.CandidateResult.Unique)
                        created = candidates.Find(o => o.NetworkObjectId == uniqueId);
                    else return RetainUncertainty(raptor, attempt,
                        choice == RaptorSapsuckerBirthRecoveryRules.CandidateResult.Ambiguous
                            ? "multiple native newborn candidates; cannot identify safely"
                            : "native reference unresolved and no synchronous newborn discovered");
                }
                GiantKiwiAI kiwi = created == null ? null : created.GetComponent<GiantKiwiAI>();
                if (kiwi == null)
                    return RetainUncertainty(raptor, attempt, "native newborn lacks expected GiantKiwiAI");

                // The ID is recorded before marking, so if MarkBorn throws, the catch and later
                // reconciliation can still find this exact object.
                attempt.ExactId = created.NetworkObjectId;
                // Birth area is the raptor's side: not outside means the newborn is flagged as
                // born indoors.
                MarkBorn(kiwi, !raptor.isOutside);
                spawnedId = created.NetworkObjectId;
                RaptorPlugin.Log.LogInfo("[SapsuckerBirth] original adult spawned id=" + spawnedId
                    + " at " + safe + "; "
                    + "raptor=" + raptor.NetworkObjectId + "; born-only native threat activation enabled.");
                return RaptorSapsuckerBirthRecoveryRules.Outcome.Success;
            }
            catch (Exception ex)
            {
                // Any exception, from the spawn call or from MarkBorn, lands here; the registry is
                // inspected again to find out what, if anything, was created.
                List<NetworkObject> candidates;
                try { candidates = FindNewbornCandidates(raptor, attempt); }
                catch (Exception inspectionFailure)
                {
                    return RetainUncertainty(raptor, attempt,
                        "native spawn threw and registry inspection also failed: "
                        + RaptorPrivacy.Error(inspectionFailure));
                }
                // A lone nearby candidate is adopted only when no object had been identified yet;
                // several candidates leave created null.
                if (created == null && candidates.Count == 1) created = candidates[0];
                // requireNear is on here, so an identified object that already moved more than 8
                // units away is not rolled back and the attempt stays uncertain.
                if (created != null && IsExpectedNewborn(created, attempt))
                {
                    attempt.ExactId = created.NetworkObjectId;
                    string rollbackReason;
                    if (TryRollbackNativeObject(created, out rollbackReason))
                    {
                        RaptorPlugin.Log.LogWarning(
                            "[SapsuckerBirth] exact spawned adult rolled back following failure; "
                            + RaptorPrivacy.Error(ex));
                        // A verified rollback means nothing was left behind, so the attempt is not
                        // stored and the raptor may try again.
                        return RaptorSapsuckerBirthRecoveryRules.Outcome.ConfirmedFailure;
                    }
                    return RetainUncertainty(raptor, attempt,
                        "native adult rollback failed (" + rollbackReason + "): " + RaptorPrivacy.Error(ex));
                }
                return RetainUncertainty(raptor, attempt,
                    "native spawn threw with unverified result: " + RaptorPrivacy.Error(ex));
            }
        }

        /// <summary>
        /// Re-checks a stored attempt, usually on later frames: it removes a late newborn, expires
        /// a birth that never appeared, or stays Uncertain.
        /// </summary>
        internal static RaptorSapsuckerBirthRecoveryRules.Outcome ReconcilePending(RaptorAI raptor)
        {
            UnconfirmedNativeBirth attempt;
            if (raptor == null || !UnconfirmedBirths.TryGetValue(raptor, out attempt))
                return RaptorSapsuckerBirthRecoveryRules.Outcome.Unavailable;
            // Only the server may resolve an attempt; clients and a missing registry keep the
            // guard in place.
            if (raptor.NetworkManager == null || raptor.NetworkManager.SpawnManager == null
                || !raptor.NetworkManager.IsServer)
                return RaptorSapsuckerBirthRecoveryRules.Outcome.Uncertain;

            // A newborn found late is despawned rather than adopted, because it was never marked
            // and would run native nest logic.
            NetworkObject exact = ExactReference(raptor, attempt);
            if (exact != null)
            {
                string rollbackReason;
                if (TryRollbackNativeObject(exact, out rollbackReason))
                {
                    UnconfirmedBirths.Remove(raptor);
                    RaptorPlugin.Log.LogWarning("[SapsuckerBirth] late exact newborn id=" + exact.NetworkObjectId + " safely rolled back; "
                        + "it was not marked after native Start. Later egg cycles permitted.");
                    return RaptorSapsuckerBirthRecoveryRules.Outcome.ConfirmedFailure;
                }
                // After a failed rollback the attempt stays pending, and the check continues with
                // the new reason logged.
                attempt.Reason = "late native newborn rollback failed: " + rollbackReason;
            }

            // Distance is ignored here, so any new kiwi of the expected type anywhere marks the
            // attempt as possibly successful.
            var candidates = FindNewbornCandidates(raptor, attempt, false);
            if (candidates.Count > 0) attempt.SawPossibleAdult = true;
            double now = Time.timeAsDouble;
            // The window is measured from StartedAt; once it has passed with no candidate ever
            // seen, the guard is dropped.
            if (RaptorSapsuckerBirthRecoveryRules.RecoveryExpired(attempt.StartedAt, now)
                && !attempt.SawPossibleAdult && !attempt.Reference.HasValue)
            {
                UnconfirmedBirths.Remove(raptor);
                RaptorPlugin.Log.LogWarning(
                    "[SapsuckerBirth] native invocation produced no newborn after recovery window; confirmed failure, new independent egg cycles allowed.");
                return RaptorSapsuckerBirthRecoveryRules.Outcome.ConfirmedFailure;
            }

            // Same expiry rule for when the spawn call did return a reference; only the log
            // message differs.
            if (RaptorSapsuckerBirthRecoveryRules.RecoveryExpired(attempt.StartedAt, now)
                && !attempt.SawPossibleAdult && attempt.Reference.HasValue)
            {
                UnconfirmedBirths.Remove(raptor);
                RaptorPlugin.Log.LogWarning(
                    "[SapsuckerBirth] unresolved native reference has no live newborn after recovery window; confirmed failure, later egg cycles allowed.");
                return RaptorSapsuckerBirthRecoveryRules.Outcome.ConfirmedFailure;
            }
            // Throttles the warning: the first one comes at StartedAt plus 8, then at most one
            // every 15 seconds while the attempt stays uncertain.
            if (now >= attempt.NextWarningAt)
            {
                attempt.NextWarningAt = now + 15.0;
                RaptorPlugin.Log.LogWarning("[SapsuckerBirth] unresolved native birth Raptor="
                    + raptor.NetworkObjectId + ": "
                    + attempt.Reason + "; candidates=" + candidates.Count + ", exact="
                    + attempt.ExactId + ". "
                    + "Keeping duplicate-spawn guard; Raptor incubation animation is not blocked.");
            }
            return RaptorSapsuckerBirthRecoveryRules.Outcome.Uncertain;
        }

        /// <summary>
        /// Writes a GiantKiwiAI field by name; a missing field throws MissingFieldException, which
        /// MarkBorn's cleanup path turns into a rollback.
        /// </summary>
        private static void SetNativeField(GiantKiwiAI kiwi, string name, object value)
        {
            FieldInfo field = typeof(GiantKiwiAI).GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingFieldException("GiantKiwiAI", name);
            field.SetValue(kiwi, value);
        }

        /// <summary>
        /// Attaches the marker and a local nest to a newborn; a second call on the same kiwi only
        /// updates the birth area.
        /// </summary>
        internal static void MarkBorn(GiantKiwiAI kiwi, bool bornIndoors)
        {
            if (kiwi == null || kiwi.gameObject == null) return;
            RaptorBornSapsuckerMarker existing = kiwi.GetComponent<RaptorBornSapsuckerMarker>();
            if (existing != null) { existing.ConfirmBirthArea(bornIndoors); return; }
            GameObject nest = null;
            RaptorBornSapsuckerMarker marker = null;
            try
            {
                marker = kiwi.gameObject.AddComponent<RaptorBornSapsuckerMarker>();
                // The nest is a separate root object left at the birth position, not parented to
                // the kiwi, so it does not follow the kiwi around.
                nest = new GameObject("RaptorBornSapsucker_NestAnchor_" + kiwi.NetworkObjectId);
                nest.transform.position = kiwi.transform.position;
                // Only local components: no NGO spawn of another kiwi,
                // and no native SpawnNestEggs coroutine/pickup registration.
                EnemyAINestSpawnObject nestObject = nest.AddComponent<EnemyAINestSpawnObject>();
                nestObject.enemyType = kiwi.enemyType;
                // Three empty child transforms give nestPositions and nestEggSpawnPositions
                // non-null entries without any egg objects.
                Transform[] unusedPositions = new Transform[3];
                for (int i = 0; i < unusedPositions.Length; i++)
                {
                    GameObject position = new GameObject("UnusedEggPosition_" + i);
                    position.transform.SetParent(nest.transform, false);
                    unusedPositions[i] = position.transform;
                }
                nestObject.nestPositions = unusedPositions;
                // Native fields are filled directly with the local nest, while the prefix stops
                // SpawnBirdNest and SpawnNestEggs from replacing it.
                kiwi.birdNest = nest;
                kiwi.nestEggSpawnPositions = unusedPositions;
                SetNativeField(kiwi, "birdNestAmbience", nest.AddComponent<AudioSource>());
                // Both egg flags are forced to true on the native fields of the newborn.
                SetNativeField(kiwi, "hasSpawnedEggs", true);
                SetNativeField(kiwi, "syncedEggsPosition", true);
                // Initialize runs last, so the marker only sees a kiwi whose nest fields are
                // already set.
                marker.Initialize(kiwi, nest, bornIndoors);
                RaptorPlugin.Log.LogInfo("[SapsuckerBirth] born marker on original adult="
                    + kiwi.NetworkObjectId + ", indoorBirth=" + bornIndoors
                    + ", invisible local nest initialized; natural spawn methods untouched.");
            }
            catch
            {
                // Destroying the nest also removes its children and AudioSource; the rethrow lets
                // SpawnAdult's catch roll back the spawned kiwi.
                if (marker != null) UnityEngine.Object.Destroy(marker);
                if (nest != null) UnityEngine.Object.Destroy(nest);
                throw;
            }
        }
    }
}
