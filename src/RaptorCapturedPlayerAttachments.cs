using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// Hides a captured player's cosmetics, accessories and floating UI, chosen by
/// RaptorPlayerAttachmentRules, and puts each one back exactly as it was.
/// </summary>
internal sealed class RaptorCapturedPlayerAttachments
{
    private readonly List<Renderer> _renderers = new();
    private readonly List<bool> _rendererEnabled = new();
    private readonly List<Behaviour> _ui = new();
    private readonly List<bool> _uiEnabled = new();
    private bool _restored;

    internal static RaptorCapturedPlayerAttachments Capture(PlayerControllerB player, ulong raptorId)
    {
        var captured = new RaptorCapturedPlayerAttachments();
        var body = new Renderer[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2, player.thisPlayerModelArms };
        foreach (var renderer in player.GetComponentsInChildren<Renderer>(true))
        {
            string path = PathBelow(player.transform, renderer.transform);
            bool heldItem = renderer.GetComponentInParent<GrabbableObject>() != null;
            if (!RaptorPlayerAttachmentRules.ShouldHideRenderer(path, System.Array.IndexOf(body, renderer) >= 0, heldItem)) continue;
            captured._renderers.Add(renderer);
            captured._rendererEnabled.Add(renderer.enabled);
        }
        foreach (var ui in player.GetComponentsInChildren<Behaviour>(true))
        {
            if (!RaptorPlayerAttachmentRules.ShouldHideUi(PathBelow(player.transform, ui.transform), ui.GetType().FullName)) continue;
            captured._ui.Add(ui);
            captured._uiEnabled.Add(ui.enabled);
        }
        RaptorPlugin.Log.LogInfo($"[Attachments] raptor {raptorId} captured player {player.playerClientId}: {captured._renderers.Count} renderers, {captured._ui.Count} UI parts");
        return captured;
    }

    /// <summary>
    /// The '/'-separated names from just below the player's root down to the part.
    /// </summary>
    private static string PathBelow(Transform root, Transform part)
    {
        var names = new List<string>();
        for (var t = part; t != null && t != root; t = t.parent) names.Insert(0, t.name);
        return string.Join("/", names);
    }

    /// <summary>
    /// May be called every frame; it turns off whatever the game turned back on, until Restore.
    /// </summary>
    internal void Enforce()
    {
        if (_restored) return;
        foreach (var renderer in _renderers) if (renderer != null && renderer.enabled) renderer.enabled = false;
        foreach (var ui in _ui) if (ui != null && ui.enabled) ui.enabled = false;
    }

    internal void Restore()
    {
        if (_restored) return;
        _restored = true;
        for (int i = 0; i < _renderers.Count; i++) if (_renderers[i] != null) _renderers[i].enabled = _rendererEnabled[i];
        for (int i = 0; i < _ui.Count; i++) if (_ui[i] != null) _ui[i].enabled = _uiEnabled[i];
    }
}
