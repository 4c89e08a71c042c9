/*
 * Hides the renderers of a player's native teleporter beam particle and later puts them back.
 * Capture reads the particle by reflection and builds a mask whose constructor records each
 * renderer's enabled state before disabling it. Enforce can be called again to re-hide renderers
 * that were switched back on. Restore stops and clears the particle, reapplies the recorded
 * states, and turns both calls into no-ops afterwards.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

internal sealed class RaptorTeleporterParticleMask
{
    /// <summary>
    /// Looked up once with non-public binding flags; if the field does not exist, Capture returns
    /// null.
    /// </summary>
    private static readonly FieldInfo BeamField =
        typeof(PlayerControllerB).GetField("beamUpParticle",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private readonly Component _particle;
    private readonly Renderer[] _renderers;
    private readonly bool[] _previouslyEnabled;
    private bool _restored;

    private RaptorTeleporterParticleMask(Component particle)
    {
        _particle = particle;
        // When the particle sits on the player's own object, only its own renderer is taken so the
        // player's other renderers stay visible; otherwise every child renderer is taken, inactive
        // ones included.
        _renderers = particle.gameObject
            .GetComponent<PlayerControllerB>() != null
            ? particle.GetComponent<Renderer>() is Renderer own ? new[] { own } : Array.Empty<Renderer>()
            : particle.GetComponentsInChildren<Renderer>(true);
        _previouslyEnabled = new bool[_renderers.Length];
        for (int i = 0; i < _renderers.Length; i++)
            _previouslyEnabled[i] = _renderers[i] != null && _renderers[i].enabled;
        Enforce();
    }

    internal static RaptorTeleporterParticleMask Capture(PlayerControllerB? player)
    {
        // Null means nothing is masked, so callers must handle a null mask.
        if (player == null || BeamField == null) return null;
        try
        {
            Component particle = BeamField.GetValue(player) as Component;
            return particle != null
                ? new RaptorTeleporterParticleMask(particle) : null;
        }
        catch (Exception ex)
        {
            RaptorPlugin.Log.LogWarning("[TeleporterVFX] Could not mask native beam particles: " +
                RaptorPrivacy.Error(ex));
            return null;
        }
    }

    internal void Enforce()
    {
        if (_restored) return;
        foreach (Renderer? renderer in _renderers)
            if (renderer != null && renderer.enabled) renderer.enabled = false;
    }

    private void StopAndClearNative()
    {
        if (_particle == null) return;
        try
        {
            Type type = _particle.GetType();
            // Called by name through reflection; a missing parameterless Stop or Clear is skipped.
            type.GetMethod("Stop", BindingFlags.Public | BindingFlags.Instance, null,
                Type.EmptyTypes, null)?.Invoke(_particle, Array.Empty<object>());
            type.GetMethod("Clear", BindingFlags.Public | BindingFlags.Instance, null,
                Type.EmptyTypes, null)?.Invoke(_particle, Array.Empty<object>());
        }
        catch (Exception ex)
        {
            RaptorPlugin.Log.LogWarning("[TeleporterVFX] Failed to clear a hidden native beam: " +
                RaptorPrivacy.Error(ex));
        }
    }

    internal void Restore()
    {
        if (_restored) return;
        StopAndClearNative();
        for (int i = 0; i < _renderers.Length; i++)
            if (_renderers[i] != null) _renderers[i].enabled = _previouslyEnabled[i];
        // Set last, so later Restore and Enforce calls do nothing.
        _restored = true;
    }
}
