/*
 * Plays rage audio for one raptor whenever Tick is called, reading the AI's behaviour state. While
 * the raptor is alive, not truck resting and not jetpack flying, states 2, 3 and 4 keep a looping
 * pursuit clip on PursuitSource. Each fresh entry into state 2 also notifies the AI's Fear
 * component and plays a roar. _previousState and _loopActive carry these edges from one Tick to
 * the next.
 */
using UnityEngine;
namespace LethalRaptor;
public sealed class RaptorCombatAudio : MonoBehaviour
{
    public RaptorAI? AI; public AudioSource? PursuitSource, RoarSource; bool _loopActive; int _previousState = -1;
    internal void Tick()
    {
        if (AI == null || PursuitSource == null) return;
        int state = AI.currentBehaviourStateIndex;
        bool canRage = !AI.isEnemyDead && !AI.IsTruckResting && !AI.IsJetpackFlying;
        bool shouldLoop = canRage && state is 2 or 3 or 4;
        if (canRage && state == 2 && _previousState != 2) AI.Fear?.RageTransitionStarted();
        if (canRage && state == 2 && _previousState != 2 && RaptorPlugin.RageRoar != null && RoarSource != null) { RoarSource.PlayOneShot(RaptorPlugin.RageRoar, 2f); RaptorPlugin.Log.LogInfo($"[RageAudio] Raptor={AI.NetworkObjectId}; Rage_Start roar"); }
        // If RagePursuit is null, _loopActive stays false, so every later Tick in a rage state
        // tries to start the loop again.
        if (shouldLoop) { if (!_loopActive && RaptorPlugin.RagePursuit != null) { PursuitSource.clip = RaptorPlugin.RagePursuit; PursuitSource.loop = true; PursuitSource.Play(); _loopActive = true; } }
        else if (_loopActive) { PursuitSource.Stop(); _loopActive = false; }
        _previousState = state;
    }
    /// <summary>
    /// Resetting _previousState to -1 makes a re-enabled component that is already in state 2 count
    /// it as a fresh entry, so the roar plays again.
    /// </summary>
    void OnDisable() { if (PursuitSource != null) PursuitSource.Stop(); if (RoarSource != null) RoarSource.Stop(); _loopActive = false; _previousState = -1; }
}
