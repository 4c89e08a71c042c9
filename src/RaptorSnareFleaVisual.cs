using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

// Client-local visual interception of the native Snare Flea object. The copied
// object contains artwork only (no AI, NetworkObject, MonoBehaviours or
// colliders), so the original native state machine and physics state stay intact.
internal sealed class RaptorSnareFleaVisual : System.IDisposable
{
    private readonly CentipedeAI _original;
    /// <summary>
    /// All child renderers, inactive ones included; each index is shared with _originalStates and
    /// _copiedArtwork.
    /// </summary>
    private readonly Renderer[] _real;
    /// <summary>
    /// Enabled flag of each renderer at construction, used both to choose what to hide and what to
    /// restore.
    /// </summary>
    private readonly bool[] _originalStates;
    private readonly bool[] _copiedArtwork;
    /// <summary>
    /// Meshes created by BakeMesh are owned here and destroyed in Dispose.
    /// </summary>
    private readonly List<Mesh> _bakedMeshes = new();
    /// <summary>
    /// The copy keeps the flea's rotation from construction for its whole life.
    /// </summary>
    private readonly Quaternion _startRotation;
    private GameObject _copy;
    private bool _disposed;
    internal ulong FleaId { get; }
    internal ulong ShotSequence { get; }

    internal RaptorSnareFleaVisual(CentipedeAI flea, ulong shot)
    {
        _original = flea;
        FleaId = flea.NetworkObjectId;
        ShotSequence = shot;
        _startRotation = flea.transform.rotation;
        _real = flea.GetComponentsInChildren<Renderer>(true);
        _originalStates = new bool[_real.Length];
        _copiedArtwork = new bool[_real.Length];
        var copy = new GameObject("Raptor_SnareFleaTongueProxy_" + FleaId) { layer = 0 };
        copy.transform.SetPositionAndRotation(flea.transform.position, _startRotation); copy.transform.localScale = Vector3.one;
        _copy = copy;
        int bound = 0, skipped = 0, bakeFailures = 0;
        int mapRadarLayer = LayerMask.NameToLayer("MapRadar");
        for (int i = 0; i < _real.Length; i++) if (_real[i] != null) _originalStates[i] = _real[i].enabled;
        // First prefer the native renderers that are visible; only fall back to
        // hidden ones when none could be copied. Hidden map/radar indicators are
        // never copied merely because they come first.
        for (int pass = 0; pass < 2 && bound == 0; pass++)
        for (int i = 0; i < _real.Length; i++)
        {
            var rend = _real[i];
            // Pass 0 takes only enabled renderers on active objects and pass 1 only the rest; pass
            // 1 runs just when pass 0 bound nothing.
            if (rend == null || (pass == 0 && (!rend.enabled || !rend.gameObject.activeInHierarchy)) ||
                (pass == 1 && rend.enabled && rend.gameObject.activeInHierarchy)) continue;
            var filter = rend.GetComponent<MeshFilter>();
            // A MeshRenderer needs a sibling MeshFilter with a shared mesh; a SkinnedMeshRenderer
            // needs its own shared mesh.
            bool hasMesh = rend is MeshRenderer && filter != null && filter.sharedMesh != null ||
                rend is SkinnedMeshRenderer skinnedCandidate &&
                skinnedCandidate.sharedMesh != null;
            // The path runs from the flea root down, joined by '/', so every ancestor name is
            // checked against marker names.
            string path = HierarchyPath(rend.transform, flea.transform);
            if (!RaptorSnareFleaVisualRules.IsArtwork(path, rend.gameObject.layer,
                mapRadarLayer, hasMesh, rend.sharedMaterial != null))
            { skipped++; continue; }
            try
            {
                Mesh visualMesh = null;
                if (rend is MeshRenderer) visualMesh = filter.sharedMesh;
                else if (rend is SkinnedMeshRenderer skinned)
                {
                    // A renderer can be enabled even while Unity reports no usable
                    // pose. Bake exactly the visible SkinnedMeshRenderer pose; never
                    // bind a mesh without this renderer's bone weights/matrices.
                    visualMesh = new Mesh { name = "Raptor_Flea_BakedArtwork" };
                    skinned.BakeMesh(visualMesh);
                    // An empty bake is destroyed at once and the renderer skipped.
                    if (visualMesh.vertexCount == 0) { Object.Destroy(visualMesh); continue; }
                    _bakedMeshes.Add(visualMesh);
                }
                if (visualMesh == null || visualMesh.vertexCount == 0) continue;
                var child = new GameObject("FleaArtwork_" + rend.name) { layer = 0 };
                child.transform.SetParent(copy.transform, false);
                // The source's world pose is moved into the copy's local space; lossyScale works
                // as local scale because the copy's scale is one here.
                child.transform.localPosition = copy.transform.InverseTransformPoint(rend.transform.position);
                child.transform.localRotation = Quaternion.Inverse(copy.transform.rotation) * rend.transform.rotation;
                child.transform.localScale = rend.transform.lossyScale;
                child.AddComponent<MeshFilter>().sharedMesh = visualMesh;
                var renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = rend.sharedMaterials;
                renderer.shadowCastingMode = rend.shadowCastingMode;
                renderer.receiveShadows = rend.receiveShadows;
                var propertyBlock = new MaterialPropertyBlock();
                rend.GetPropertyBlock(propertyBlock);
                // Carries per-renderer overrides set on the original, and only when it has any.
                if (!propertyBlock.isEmpty) renderer.SetPropertyBlock(propertyBlock);
                // Marks this index so SuppressOriginal and Dispose touch only renderers that have
                // a copy.
                _copiedArtwork[i] = true;
                bound++;
            }
            catch (System.Exception ex) { bakeFailures++; RaptorPlugin.Log.LogWarning($"[SnareFlea] artwork bake skipped: {path}: {RaptorPrivacy.Error(ex)}"); }
        }
        RaptorPlugin.Log.LogInfo($"[SnareFlea] visual proxy flea={FleaId}, artworkMeshes={bound}, " +
            $"excludedUtilityOrInvalid={skipped}, bakeFailures={bakeFailures}, " +
            $"shot={ShotSequence}; no AI/network/physics cloned");
        // With nothing copied, the originals stay visible and Present returns at once because
        // _copy is null.
        if (bound == 0)
        {
            RaptorPlugin.Log.LogWarning($"[SnareFlea] flea={FleaId}: no native artwork available to copy; " +
                "preserving original renderer states for diagnosis.");
            Object.Destroy(copy);
            _copy = null;
            return;
        }
        SuppressOriginal();
    }

    private static string HierarchyPath(Transform child, Transform root)
    {
        var parts = new List<string>();
        // Walks parents up to and including root; if root is not an ancestor, the walk reaches the
        // scene top.
        for (var t = child; t != null; t = t.parent) { parts.Add(t.name); if (t == root) break; }
        parts.Reverse(); return string.Join("/", parts);
    }

    private void SuppressOriginal()
    {
        // Also repeated on every Present, so a copied renderer enabled again elsewhere is turned
        // off on the next call.
        for (int i = 0; i < _real.Length; i++)
            if (_real[i] != null && _copiedArtwork[i] && _originalStates[i]) _real[i].enabled = false;
    }

    internal void Present(TongueSnapshot shot, Vector3 muzzle, Vector3 mouth, double now)
    {
        if (_disposed || _copy == null) return;
        if (shot.Contact != TongueContact.SnareFlea || shot.EnemyId != FleaId ||
            shot.Sequence != ShotSequence) { _copy.SetActive(false); return; }
        // Seconds since the current phase began, never negative.
        float t = Mathf.Max(0f, (float)(now - shot.PhaseAt));
        float visual;
        Vector3 position;
        if (shot.Phase == TonguePhase.Reeling)
        {
            float k = Mathf.Clamp01(t / RaptorTuning.TonguePlayerReelSeconds);
            // Reeling moves the copy linearly from shot.Distance back to the origin: with Distance
            // 8, k 0.25 puts it 6 units out.
            position = shot.Origin + shot.Direction * (shot.Distance * (1f - k));
            visual = 1f;
        }
        else if (shot.Phase == TonguePhase.Swallowing)
        {
            float k = Mathf.Clamp01(t / RaptorTuning.TongueSnareFleaSwallowSeconds);
            // Swallowing eases from muzzle to mouth and shrinks from 1 to 0.04; at k 0.5 it sits
            // midway at scale 0.52.
            position = Vector3.Lerp(muzzle, mouth, Mathf.SmoothStep(0f, 1f, k));
            visual = Mathf.Lerp(1f, 0.04f, k);
        }
        else { _copy.SetActive(false); return; }
        if (!_copy.activeSelf) _copy.SetActive(true);
        _copy.transform.SetPositionAndRotation(position, _startRotation);
        _copy.transform.localScale = Vector3.one * visual;
        SuppressOriginal();
    }

    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        if (_copy != null) Object.Destroy(_copy); _copy = null;
        foreach (var visualMesh in _bakedMeshes) if (visualMesh != null) Object.Destroy(visualMesh);
        _bakedMeshes.Clear();
        // Only a living flea gets its copied renderers back; a dead one stays hidden.
        if (_original != null && !_original.isEnemyDead)
            for (int i = 0; i < _real.Length; i++)
                if (_real[i] != null && _copiedArtwork[i]) _real[i].enabled = _originalStates[i];
    }
}
