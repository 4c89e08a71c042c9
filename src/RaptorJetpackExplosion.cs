/*
 * Sets off a blast at a position: it spawns the game's landmine explosion, kills the local player
 * directly if they are within the jetpack blast radius outside ship phase, then plays a landmine
 * detonation sound. Each step runs even if an earlier one threw, and failures are logged rather
 * than rethrown.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalRaptor;

internal static class RaptorJetpackExplosion
{
    internal static void Play(Vector3 position)
    {
        // Body death uses the native landmine explosion; the local player is
        // additionally killed directly when inside the jetpack blast radius.
        try
        {
            // This is wrapped in try so that an exception here still lets the local kill check and
            // the sound run.
            Landmine.SpawnExplosion(position, true, RaptorJetpackRules.BlastKillRadius, 10f, 0, 0f, null, true);
        }
        catch (Exception e)
        {
            RaptorPlugin.Log.LogWarning("[JetpackBlast] native landmine explosion failed: " + RaptorPrivacy.Error(e));
        }

        PlayerControllerB? local = StartOfRound.Instance?.localPlayerController;
        // The direct kill applies only to the owned, player-controlled, living local player, and
        // never while the round is in ship phase.
        if (local != null && local.IsOwner && local.isPlayerControlled && !local.isPlayerDead &&
            StartOfRound.Instance is StartOfRound round && !round.inShipPhase)
        {
            Vector3 offset = local.transform.position - position;
            float distance = offset.magnitude;
            if (RaptorJetpackRules.InBlastRadius(distance))
            {
                // The kill force points away from the blast with magnitude 30. A player almost
                // exactly at the centre (sqrMagnitude ≤ 0.001) is pushed straight up instead.
                Vector3 direction = offset.sqrMagnitude > 0.001f ? offset.normalized * 30f : Vector3.up * 30f;
                local.KillPlayer(direction, true, CauseOfDeath.Blast);
                RaptorPlugin.Log.LogInfo($"[JetpackBlast] local player {local.playerClientId} inside lethal radius: {distance:0.00}m");
            }
        }

        PlayMineDetonationSound(position);
    }

    private static void PlayMineDetonationSound(Vector3 position)
    {
        try
        {
            Landmine[] mines = Resources.FindObjectsOfTypeAll<Landmine>();
            float localPlayerDistance = float.MaxValue;
            PlayerControllerB? local = StartOfRound.Instance?.localPlayerController;
            if (local != null) localPlayerDistance = Vector3.Distance(local.transform.position, position);
            // Beyond 18 m the far variant is chosen. With no local player, the distance stays at
            // MaxValue, so the far clip is used.
            string fieldName = localPlayerDistance > 18f ? "mineDetonateFar" : "mineDetonate";
            AudioClip? clip = null;

            // The field is read by reflection whether it is public or not. The first loaded
            // Landmine object with a non-null clip supplies it, including objects that
            // FindObjectsOfTypeAll returns outside the scene.
            FieldInfo? field = typeof(Landmine).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            foreach (Landmine mine in mines ?? Array.Empty<Landmine>())
            {
                if (mine == null) continue;
                if (field?.GetValue(mine) is AudioClip loaded) { clip = loaded; break; }
            }

            // When the far clip is unavailable, the search falls back to the near detonation clip.
            if (clip == null && fieldName == "mineDetonateFar")
            {
                field = typeof(Landmine).GetField("mineDetonate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                foreach (Landmine mine in mines ?? Array.Empty<Landmine>())
                {
                    if (mine == null) continue;
                    if (field?.GetValue(mine) is AudioClip loaded) { clip = loaded; break; }
                }
            }

            // Last resort: a real detonation clip already registered by the game.
            if (clip == null)
            {
                foreach (AudioClip candidate in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    if (candidate == null || string.IsNullOrEmpty(candidate.name)) continue;
                    string name = candidate.name.ToLowerInvariant();
                    // Matching is by name substrings on the lowercased clip name, and the first
                    // match is used.
                    if ((name.Contains("mine") && name.Contains("detonat")) || (name.Contains("landmine") && name.Contains("explos")))
                    { clip = candidate; break; }
                }
            }

            // PlayClipAtPoint plays the clip once from a temporary source at the blast position.
            if (clip != null) AudioSource.PlayClipAtPoint(clip, position, 1f);
            else RaptorPlugin.Log.LogWarning("[JetpackBlast] no native landmine detonation clip loaded; visual still played.");
        }
        catch (Exception e)
        {
            RaptorPlugin.Log.LogWarning("[JetpackBlast] could not play native landmine sound: " + RaptorPrivacy.Error(e));
        }
    }
}
