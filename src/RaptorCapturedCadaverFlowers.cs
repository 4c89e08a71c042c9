using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// Hides the back flowers of a swallowed player's cadaver infection while they are inside, and
/// gives them back only to a player who comes out alive.
/// </summary>
internal sealed class RaptorCapturedCadaverFlowers
{
    private readonly ulong _playerId;
    private GameObject? _flowers;
    private bool _wasActive, _restored;
    private float _nextScan;

    internal RaptorCapturedCadaverFlowers(ulong playerId) => _playerId = playerId;

    /// <summary>
    /// Called every frame. The infection can grow its flowers after the swallow, so the scene is
    /// searched again at most once per second until they are found.
    /// </summary>
    internal void Hide()
    {
        if (_restored) return;
        if (_flowers == null && Time.time >= _nextScan)
        {
            _nextScan = Time.time + 1f;
            var infections = Object.FindObjectOfType<CadaverGrowthAI>()?.playerInfections;
            var flowers = infections != null && _playerId < (ulong)infections.Length ? infections[_playerId]?.backFlowers : null;
            if (flowers != null) { _flowers = flowers; _wasActive = flowers.activeSelf; }
        }
        if (_flowers != null && _flowers.activeSelf) _flowers.SetActive(false);
    }

    internal void Restore(bool playerAlive)
    {
        if (_restored) return;
        _restored = true;
        if (_flowers != null && playerAlive) _flowers.SetActive(_wasActive);
    }
}
