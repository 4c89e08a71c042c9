using UnityEngine;

namespace LethalRaptor;

// Creates a visual-only clone and suppresses only the real item's cached
// renderers. This deliberately avoids SetActive(false) on the real item.
internal sealed class RaptorItemFeedVisual : System.IDisposable
{
    private readonly GrabbableObject _item;
    private readonly Renderer[] _realRenderers;
    /// <summary>
    /// Indexed in step with _realRenderers: entry i says whether renderer i is turned back on by
    /// Dispose(true). It starts as each renderer's state at construction, and SuppressOriginal only
    /// ever raises entries to true, never back to false.
    /// </summary>
    private readonly bool[] _restoreEnabled;
    private readonly Vector3 _sourceScale;
    private readonly Quaternion _sourceRotation;
    private GameObject? _copy;
    /// <summary>
    /// Only meshes baked from skinned renderers go in this list, because this object created them
    /// and Dispose destroys them; meshes shared from MeshFilters belong to the item and are not
    /// listed.
    /// </summary>
    private readonly System.Collections.Generic.List<Mesh> _ownedBakedMeshes = new();
    private bool _disposed;

    internal ulong ItemId { get; }
    internal ulong ShotSequence { get; }
    internal int RenderedParts { get; }

    internal RaptorItemFeedVisual(GrabbableObject item, ulong itemId, ulong shotSequence)
    {
        _item = item;
        ItemId = itemId;
        ShotSequence = shotSequence;
        // Passing true includes renderers on inactive children, so they are captured and
        // suppressed, although CopyRenderTree does not copy inactive nodes.
        _realRenderers = item.GetComponentsInChildren<Renderer>(true);
        _restoreEnabled = new bool[_realRenderers.Length];
        for (int i = 0; i < _realRenderers.Length; i++)
            _restoreEnabled[i] = _realRenderers[i] != null && _realRenderers[i].enabled;
        // The new root has no parent, so the item's world (lossy) scale can serve directly as its
        // localScale; Present applies scale and rotation again every frame.
        _sourceScale = item.transform.lossyScale;
        _sourceRotation = item.transform.rotation;

        var root = new GameObject("Raptor_ItemOnTongue_" + itemId);
        // CopyRenderTree skips ScanNode descendants; the copy lives on the
        // default renderable layer.
        root.layer = 0;
        root.transform.position = item.transform.position;
        root.transform.rotation = _sourceRotation;
        root.transform.localScale = _sourceScale;
        _copy = root;
        try
        {
            // Preserve the authored non-uniform local transform tree. Sharing the
            // mesh and the item's original material references is still visual-only.
            RenderedParts = CopyRenderTree(item.transform, root.transform, isRoot: true);
            if (RenderedParts == 0)
                RaptorPlugin.Log.LogWarning($"[ItemFeeding] item {itemId} has no active renderable mesh for its tongue visual.");
            else RaptorPlugin.Log.LogInfo($"[ItemFeeding] copied {RenderedParts} active mesh(es) for " +
                $"'{item.itemProperties?.itemName ?? "unknown"}', preserving material property blocks");
        }
        catch (System.Exception e)
        {
            RaptorPlugin.Log.LogWarning($"[ItemFeeding] item {itemId} visual copy failed: {RaptorPrivacy.Error(e)}");
        }
        // Diagnostic logging only, for items whose name contains "key" in any case; it reports
        // each source renderer's state and changes nothing.
        if ((item.itemProperties?.itemName ?? "").IndexOf("key", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            foreach (Renderer source in _realRenderers)
            {
                if (source == null) continue;
                MeshFilter meshFilter = source.GetComponent<MeshFilter>();
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                source.GetPropertyBlock(block);
                RaptorPlugin.Log.LogInfo(
                    $"[ItemFeeding] key tongue source node='{source.gameObject.name}' " +
                    $"active={source.gameObject.activeInHierarchy} enabled={source.enabled} " +
                    $"mesh='{(meshFilter?.sharedMesh?.name ?? "skinned/none")}' " +
                    $"materials={source.sharedMaterials.Length} propertyOverride={!block.isEmpty}");
            }
        }
        // This runs even when the copy failed, so the real item is hidden either way.
        SuppressOriginal();
    }

    /// <summary>
    /// Recursively mirrors the transform tree and returns how many renderers it copied. For
    /// example, a root with a MeshRenderer and two children, one inactive and one holding a skinned
    /// mesh, returns 1 + 0 + 1 = 2.
    /// </summary>
    private int CopyRenderTree(Transform source, Transform parent, bool isRoot)
    {
        // An inactive node or any node whose name contains "ScanNode" is skipped together with its
        // whole subtree.
        if (!source.gameObject.activeInHierarchy ||
            source.name.IndexOf("ScanNode", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return 0;

        Transform target = parent;
        // The root maps onto the given parent itself because the root GameObject already carries
        // the item's world transform. Each child instead gets a holder that copies its local
        // position, rotation and scale, so a non-uniform hierarchy is reproduced.
        if (!isRoot)
        {
            var holder = new GameObject(source.name + "_VisualOnly") { layer = 0 };
            target = holder.transform;
            target.SetParent(parent, false);
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
        }

        int rendered = 0;
        MeshFilter? meshFilter = source.GetComponent<MeshFilter>();
        MeshRenderer? meshRenderer = source.GetComponent<MeshRenderer>();
        // A MeshFilter with an enabled MeshRenderer takes precedence, and a skinned renderer is
        // checked only otherwise. A disabled renderer adds nothing, but its children are still
        // visited.
        if (meshFilter != null && meshFilter.sharedMesh != null && meshRenderer != null && meshRenderer.enabled)
        {
            var filter = target.gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = meshFilter.sharedMesh;
            var renderer = target.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = meshRenderer.sharedMaterials;
            renderer.shadowCastingMode = meshRenderer.shadowCastingMode;
            renderer.receiveShadows = meshRenderer.receiveShadows;
            CopyPropertyBlocks(meshRenderer, renderer);
            rendered++;
        }
        else
        {
            SkinnedMeshRenderer? skinned = source.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null && skinned.sharedMesh != null && skinned.enabled)
            {
                var baked = new Mesh { name = "Raptor_ItemFeed_Baked" };
                // BakeMesh captures the skinned mesh's current pose, so the copy stays frozen in
                // that pose and does not animate.
                skinned.BakeMesh(baked);
                _ownedBakedMeshes.Add(baked);
                var filter = target.gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = baked;
                var renderer = target.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = skinned.sharedMaterials;
                renderer.shadowCastingMode = skinned.shadowCastingMode;
                renderer.receiveShadows = skinned.receiveShadows;
                CopyPropertyBlocks(skinned, renderer);
                rendered++;
            }
        }
        for (int i = 0; i < source.childCount; i++)
            rendered += CopyRenderTree(source.GetChild(i), target, false);
        return rendered;
    }

    /// <summary>
    /// Copies the renderer-wide property block and then each per-material block, setting only those
    /// that are non-empty. One block is reused and cleared before each read, so each index's empty
    /// check reflects only that index.
    /// </summary>
    private static void CopyPropertyBlocks(Renderer source, Renderer replica)
    {
        var block = new MaterialPropertyBlock();
        source.GetPropertyBlock(block);
        if (!block.isEmpty) replica.SetPropertyBlock(block);
        for (int material = 0; material < source.sharedMaterials.Length; material++)
        {
            block.Clear();
            source.GetPropertyBlock(block, material);
            if (!block.isEmpty) replica.SetPropertyBlock(block, material);
        }
    }

    // Disables the real item's renderers again, remembering any that were
    // re-enabled since the last call so they are restored on dispose.
    internal void SuppressOriginal()
    {
        // After disposal this returns at once, so it cannot switch off renderers that Dispose has
        // just restored.
        if (_disposed) return;
        for (int i = 0; i < _realRenderers.Length; i++)
        {
            Renderer? renderer = _realRenderers[i];
            if (renderer == null) continue;
            // For example, a renderer recorded as false that the game later switches on is
            // recorded here as true, so Dispose(true) re-enables it.
            if (renderer.enabled) _restoreEnabled[i] = true;
            renderer.enabled = false;
        }
    }

    /// <summary>
    /// For a captured renderer this returns the recorded restore state rather than its current
    /// enabled flag, which is false while suppressed. Any other renderer reports its live state.
    /// </summary>
    internal bool WasEnabled(Renderer renderer)
    {
        for (int i = 0; i < _realRenderers.Length; i++)
            if (ReferenceEquals(_realRenderers[i], renderer)) return _restoreEnabled[i];
        return renderer.enabled;
    }

    internal void Present(TongueSnapshot shot, Vector3 muzzle, Vector3 mouth, double now)
    {
        if (_copy == null || _disposed) return;
        // A mismatch only hides the copy, without disposing it, so a later matching snapshot shows
        // it again.
        if (shot.ItemId != ItemId || shot.Sequence != ShotSequence || shot.Contact != TongueContact.HeldItem)
        {
            _copy.SetActive(false);
            return;
        }

        // The clamp keeps elapsed at zero if now comes before the phase start time.
        float elapsed = Mathf.Max(0f, (float)(now - shot.PhaseAt));
        Vector3 position;
        float scale;
        switch (shot.Phase)
        {
            case TonguePhase.Reeling:
                const float Reel = 0.22f;
                float pull = Mathf.Clamp01(elapsed / Reel);
                // Reeling moves the copy from Origin + Direction × Distance back to Origin over
                // 0.22 s. At elapsed 0.11 s, pull is 0.5 and the copy sits halfway.
                position = shot.Origin + shot.Direction * (shot.Distance * (1f - pull));
                scale = 1f;
                break;
            case TonguePhase.Swallowing:
                const float Swallow = 1.1f;
                if (elapsed >= Swallow) { _copy.SetActive(false); return; }
                // Across the 1.1 s swallow, the scale stays 1 until draw reaches 0.62 and then
                // shrinks linearly to 0.08 at draw 1. For example, draw 0.81 gives t = 0.5 and a
                // scale of 0.54.
                float draw = Mathf.Clamp01(elapsed / Swallow);
                position = Vector3.Lerp(muzzle, mouth, Mathf.SmoothStep(0f, 1f, draw));
                // No abrupt collapse/flash: a brief vacuum-like scale squeeze.
                scale = Mathf.Lerp(1f, 0.08f, Mathf.Clamp01((draw - 0.62f) / 0.38f));
                break;
            default:
                _copy.SetActive(false);
                return;
        }
        // Checking activeSelf first avoids a redundant SetActive call every frame.
        if (!_copy.activeSelf) _copy.SetActive(true);
        _copy.transform.position = position;
        // The rotation stays at the one captured at construction and does not follow the tongue's
        // direction.
        _copy.transform.rotation = _sourceRotation;
        _copy.transform.localScale = _sourceScale * scale;
    }

    /// <summary>
    /// Runs only once, guarded by _disposed. With restoreReal false, the real renderers are left
    /// disabled.
    /// </summary>
    internal void Dispose(bool restoreReal)
    {
        if (_disposed) return;
        _disposed = true;
        if (_copy != null) Object.Destroy(_copy);
        _copy = null;
        foreach (Mesh mesh in _ownedBakedMeshes)
            if (mesh != null) Object.Destroy(mesh);
        _ownedBakedMeshes.Clear();
        if (!restoreReal) return;
        for (int i = 0; i < _realRenderers.Length; i++)
            if (_realRenderers[i] != null) _realRenderers[i].enabled = _restoreEnabled[i];
    }

    /// <summary>
    /// The IDisposable path always restores the real renderers.
    /// </summary>
    public void Dispose() => Dispose(true);
}
