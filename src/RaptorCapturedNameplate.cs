using System;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// Hides a swallowed player's floating username canvas and puts it back as it was. The attachment
/// rules leave that canvas alone, so it is handled here.
/// </summary>
internal sealed class RaptorCapturedNameplate
{
    private readonly GameObject? _canvas;
    private readonly bool _wasActive;
    private bool _restored;

    private RaptorCapturedNameplate(GameObject? canvas)
    {
        _canvas = canvas;
        _wasActive = canvas != null && canvas.activeSelf;
    }

    internal static RaptorCapturedNameplate Capture(PlayerControllerB player) =>
        new(Find(player.transform)?.gameObject);

    private static Transform? Find(Transform parent)
    {
        foreach (Transform child in parent)
        {
            if (child.name.Equals("PlayerUsernameCanvas", StringComparison.OrdinalIgnoreCase)) return child;
            var found = Find(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Called again every frame, so the canvas stays hidden if the game turns it back on.
    /// </summary>
    internal void Hide()
    {
        if (!_restored && _canvas != null && _canvas.activeSelf) _canvas.SetActive(false);
    }

    internal void Restore()
    {
        if (_restored) return;
        _restored = true;
        if (_canvas != null) _canvas.SetActive(_wasActive);
    }
}
