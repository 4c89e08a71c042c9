/*
 * Writes a snapshot to the plugin log of every RaptorAI and every "Raptor_Body" skinned mesh
 * loaded in memory, tagged with a caller-supplied moment. The method counts loaded, active and
 * network-spawned AIs and the raptors in the round's enemy list, then logs a summary line. It
 * follows with one line per AI, one line per body renderer, and a final total of body renderers
 * that are actually drawing. Any exception is caught and logged as a warning, so the caller is
 * never interrupted.
 */
using System;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    internal static class RaptorDuplicateDiagnostics
    {
        internal static void Report(RaptorAI ai, string moment)
        {
            // Log identity only. Player names are never emitted by this diagnostic.
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and non-scene objects such as
                // prefabs, so loaded can exceed active.
                RaptorAI[] loaded = Resources.FindObjectsOfTypeAll<RaptorAI>();
                int spawned = 0, active = 0;
                foreach (RaptorAI candidate in loaded)
                {
                    if (candidate == null) continue;
                    var net = candidate.GetComponent<NetworkObject>();
                    if (candidate.gameObject.activeInHierarchy) active++;
                    // Spawned requires both a spawned NetworkObject and an active hierarchy: with
                    // 3 loaded, 2 active and 1 of those spawned, the log shows loadedAI=3,
                    // activeAI=2, networkSpawnedAI=1.
                    if (net != null && net.IsSpawned && candidate.gameObject.activeInHierarchy)
                        spawned++;
                }
                int roundListed = 0;
                // Counts only RaptorAI entries in the round's SpawnedEnemies list; a missing
                // RoundManager or list leaves the count at 0.
                if (RoundManager.Instance != null && RoundManager.Instance.SpawnedEnemies != null)
                    foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
                        if (enemy is RaptorAI) roundListed++;
                // Reads ai.NetworkObjectId, so a null ai throws here and the exception is handled
                // by the catch.
                RaptorPlugin.Log.LogInfo($"[RaptorDuplicateCheck] {moment}: observer={ai.NetworkObjectId}, " +
                    $"observerPos={ai.transform.position}, loadedAI={loaded.Length}, " +
                    $"activeAI={active}, networkSpawnedAI={spawned}, roundListedAI={roundListed}");
                foreach (RaptorAI candidate in loaded)
                {
                    if (candidate == null) continue;
                    var net = candidate.GetComponent<NetworkObject>();
                    // Transform.Find with a plain name searches direct children only.
                    var visual = candidate.transform.Find("RaptorVisual");
                    // Passing true includes inactive children, so skinnedMeshes counts them all
                    // while activeMeshes counts only renderers that are enabled and active.
                    var meshes = candidate.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    int activeMeshes = 0;
                    foreach (var renderer in meshes)
                        if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
                            activeMeshes++;
                    RaptorPlugin.Log.LogInfo(
                        $"[RaptorDuplicateCheck] ai '{candidate.name}' " +
                        $"object={candidate.GetInstanceID()} id={(net != null && net.IsSpawned ? net.NetworkObjectId.ToString() : "NOT-SPAWNED")}, " +
                        $"active={candidate.gameObject.activeInHierarchy}, enabled={candidate.enabled}, dead={candidate.isEnemyDead}, " +
                        $"root={candidate.transform.position}, visual={(visual != null ? visual.position.ToString() : "MISSING")}, skinnedMeshes={meshes.Length}, activeMeshes={activeMeshes}");
                }
                int activeBodyRenderers = 0;
                // Matches renderers by shared mesh name instead of by owner, so body meshes are
                // found even when no RaptorAI sits above them; those log rootAI=NONE.
                foreach (SkinnedMeshRenderer renderer in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
                {
                    if (renderer == null || renderer.sharedMesh == null ||
                        renderer.sharedMesh.name != "Raptor_Body") continue;
                    RaptorAI owner = renderer.GetComponentInParent<RaptorAI>();
                    bool rendering = renderer.enabled && renderer.gameObject.activeInHierarchy;
                    if (rendering) activeBodyRenderers++;
                    RaptorPlugin.Log.LogInfo($"[RaptorDuplicateCheck] BODY rendererObject={renderer.GetInstanceID()} " +
                        $"rendering={rendering}, rootAI={(owner != null ? owner.GetInstanceID().ToString() : "NONE")}, " +
                        $"worldBounds={renderer.bounds.center}");
                }
                RaptorPlugin.Log.LogInfo($"[RaptorDuplicateCheck] {moment}: " +
                    $"active Raptor_Body renderers={activeBodyRenderers}");
            }
            catch (Exception e)
            {
                RaptorPlugin.Log.LogWarning("[RaptorDuplicateCheck] failed: " + RaptorPrivacy.Error(e));
            }
        }
    }
}
