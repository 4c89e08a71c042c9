using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalRaptor
{
    internal sealed class RaptorTulipSnakeVisual : IDisposable
    {
        private readonly FlowerSnakeEnemy _original;
        private readonly Renderer[] _real;
        /// <summary>
        /// Enabled states captured at construction, before any are hidden; Dispose restores from
        /// these.
        /// </summary>
        private readonly bool[] _originalStates;
        /// <summary>
        /// Indexes that received a copy; only these renderers are ever hidden or restored.
        /// </summary>
        private readonly bool[] _copiedArtwork;
        /// <summary>
        /// Holds only meshes created by baking; the shared meshes of mesh renderers are reused and
        /// never destroyed here.
        /// </summary>
        private readonly List<Mesh> _bakedMeshes = new List<Mesh>();
        private readonly Quaternion _startRotation;
        private GameObject _copy;
        private bool _disposed;

        internal ulong SnakeId { get; }
        internal ulong ShotSequence { get; }

        internal RaptorTulipSnakeVisual(FlowerSnakeEnemy snake, ulong shot)
        {
            _original = snake; SnakeId = snake.NetworkObjectId; ShotSequence = shot;
            _startRotation = snake.transform.rotation;
            _real = snake.GetComponentsInChildren<Renderer>(true);
            _originalStates = new bool[_real.Length]; _copiedArtwork = new bool[_real.Length];
            GameObject proxy = new GameObject("Raptor_TulipSnakeTongueProxy_" + SnakeId);
            proxy.layer = 0; proxy.transform.SetPositionAndRotation(snake.transform.position, _startRotation);
            proxy.transform.localScale = Vector3.one; _copy = proxy;
            int copied = 0; int skippedUtility = 0; int failed = 0;
            int radarLayer = LayerMask.NameToLayer("MapRadar");
            for (int i = 0; i < _real.Length; i++) if (_real[i] != null) _originalStates[i] = _real[i].enabled;
            // The first pass takes visible, active renderers. The second pass runs only if the
            // first copied nothing, and then tries only disabled or inactive ones.
            for (int pass = 0; pass < 2 && copied == 0; pass++) for (int index = 0; index < _real.Length; index++)
            {
                Renderer renderer = _real[index]; if (renderer == null || pass == 0 && (!renderer.enabled || !renderer.gameObject.activeInHierarchy) ||
                    pass == 1 && renderer.enabled && renderer.gameObject.activeInHierarchy) continue;
                MeshFilter sourceFilter = renderer.GetComponent<MeshFilter>();
                bool geometry = renderer is MeshRenderer && sourceFilter != null && sourceFilter.sharedMesh != null ||
                    renderer is SkinnedMeshRenderer skinnedGeometry && skinnedGeometry.sharedMesh != null;
                string path = HierarchyPath(renderer.transform, snake.transform);
                // Keeps renderers that the snare flea artwork rule accepts, based on hierarchy
                // path, layer compared with MapRadar, real geometry and a material.
                if (!RaptorSnareFleaVisualRules.IsArtwork(path, renderer.gameObject.layer, radarLayer, geometry,
                    renderer.sharedMaterial != null)) { skippedUtility++; continue; }
                try
                {
                    Mesh mesh = null; MeshRenderer copiedRenderer;
                    if (renderer is MeshRenderer) mesh = sourceFilter.sharedMesh;
                    else if (renderer is SkinnedMeshRenderer skinned)
                    {
                        // Bakes the current skinned pose into a new mesh; a bake with no vertices
                        // is destroyed and skipped.
                        mesh = new Mesh { name = "Raptor_Snake_BakedArtwork" }; skinned.BakeMesh(mesh);
                        if (mesh.vertexCount == 0) { UnityEngine.Object.Destroy(mesh); continue; }
                        _bakedMeshes.Add(mesh);
                    }
                    if (mesh == null || mesh.vertexCount == 0) continue;
                    GameObject holder = new GameObject("SnakeArtwork_" + renderer.name) { layer = 0 };
                    holder.transform.SetParent(proxy.transform, false);
                    // Reproduces the renderer's world pose under the proxy. lossyScale works as a
                    // local scale because the proxy's scale is one here.
                    holder.transform.localPosition = proxy.transform.InverseTransformPoint(renderer.transform.position);
                    holder.transform.localRotation = Quaternion.Inverse(proxy.transform.rotation) * renderer.transform.rotation;
                    holder.transform.localScale = renderer.transform.lossyScale;
                    holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                    copiedRenderer = holder.AddComponent<MeshRenderer>();
                    copiedRenderer.sharedMaterials = renderer.sharedMaterials;
                    copiedRenderer.shadowCastingMode = renderer.shadowCastingMode;
                    copiedRenderer.receiveShadows = renderer.receiveShadows;
                    // The property block is copied only when it holds values.
                    MaterialPropertyBlock block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block);
                    if (!block.isEmpty) copiedRenderer.SetPropertyBlock(block);
                    _copiedArtwork[index] = true; copied++;
                }
                catch (Exception exception) { failed++; RaptorPlugin.Log.LogWarning("[TulipSnake] artwork bake skipped: " + path + ": " + RaptorPrivacy.Error(exception)); }
            }
            RaptorPlugin.Log.LogInfo("[TulipSnake] visual proxy snake=" + SnakeId + ", " +
                "artworkMeshes=" + copied + ", excludedUtilityOrInvalid=" + skippedUtility + ", " +
                "bakeFailures=" + failed + ", shot=" + ShotSequence + "; no AI/network/physics cloned");
            if (copied == 0)
            {
                RaptorPlugin.Log.LogWarning("[TulipSnake] snake=" + SnakeId + ": no native artwork available to copy; " +
                    "preserving original renderer states for diagnosis.");
                UnityEngine.Object.Destroy(proxy); _copy = null; return;
            }
            SuppressOriginal();
        }

        /// <summary>
        /// Walks up from the child to the root, root included, and joins the names from the top; a
        /// Mesh under Body under Snake gives "Snake/Body/Mesh". If root is not an ancestor, the
        /// walk runs to the top of the hierarchy.
        /// </summary>
        private static string HierarchyPath(Transform child, Transform root)
        {
            List<string> names = new List<string>();
            for (Transform current = child; current != null; current = current.parent)
            {
                names.Add(current.name);
                if (current == root) break;
            }
            names.Reverse(); return string.Join("/", names);
        }

        /// <summary>
        /// Runs again on every Present, so a copied renderer that became enabled in the meantime is
        /// hidden again.
        /// </summary>
        private void SuppressOriginal()
        {
            for (int i = 0; i < _real.Length; i++)
                if (_real[i] != null && _copiedArtwork[i] && _originalStates[i]) _real[i].enabled = false;
        }

        internal void Present(TongueSnapshot shot, Vector3 muzzle, Vector3 mouth, double now)
        {
            if (_disposed || _copy == null) return;
            // A snapshot for another snake or shot hides the proxy instead of moving it.
            if (shot.Contact != TongueContact.TulipSnake || shot.EnemyId != SnakeId || shot.Sequence != ShotSequence)
            { _copy.SetActive(false); return; }
            // Age is measured from the start of the current phase and clamped at zero.
            float age = Mathf.Max(0f, (float)(now - shot.PhaseAt));
            float scale; Vector3 position;
            if (shot.Phase == TonguePhase.Reeling)
            {
                // Reeling moves linearly from the hit point back to the origin: with distance 6
                // and t at 0.5, the proxy sits 3 units along the direction.
                float t = Mathf.Clamp01(age / RaptorTuning.TonguePlayerReelSeconds);
                position = shot.Origin + shot.Direction * (shot.Distance * (1f - t)); scale = 1f;
            }
            else if (shot.Phase == TonguePhase.Swallowing)
            {
                // Swallowing eases from muzzle to mouth and shrinks the scale from 1 to 0.04.
                float t = Mathf.Clamp01(age / RaptorTuning.TongueTulipSnakeSwallowSeconds);
                position = Vector3.Lerp(muzzle, mouth, Mathf.SmoothStep(0f, 1f, t));
                scale = Mathf.Lerp(1f, 0.04f, t);
            }
            else { _copy.SetActive(false); return; }
            if (!_copy.activeSelf) _copy.SetActive(true);
            // Rotation stays fixed at the snake's rotation when the visual was created.
            _copy.transform.SetPositionAndRotation(position, _startRotation); _copy.transform.localScale = Vector3.one * scale;
            SuppressOriginal();
        }

        public void Dispose()
        {
            // A repeat call does nothing.
            if (_disposed) return; _disposed = true;
            if (_copy != null) UnityEngine.Object.Destroy(_copy); _copy = null;
            foreach (Mesh mesh in _bakedMeshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            _bakedMeshes.Clear();
            // Renderers of a dead snake stay hidden.
            if (_original != null && !_original.isEnemyDead)
                for (int i = 0; i < _real.Length; i++)
                    if (_real[i] != null && _copiedArtwork[i]) _real[i].enabled = _originalStates[i];
        }
    }
}
