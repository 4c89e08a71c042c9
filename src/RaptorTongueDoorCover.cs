/*
 * Tests whether a straight segment in world space passes through a closed door leaf, and how far
 * along the segment it first hits one. A throttled scan of the scene caches each door-leaf
 * renderer with its owning door, its transform and its mesh's local bounds. Each query first
 * refreshes that cache, then moves the segment into each closed leaf's local space, pads the
 * leaf's box and runs a slab clip. The nearest hit across all leaves is reported in world units.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    internal sealed class RaptorTongueDoorCover
    {
        /// <summary>
        /// Done per request, not per frame. This avoids per-frame scene scans while
        /// still keeping remaining closed doors visible for up to half a second.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Cache lifetime in seconds; queries within this window reuse the leaf list from the last
        /// scan.
        /// </summary>
        private const float RefreshSeconds = .45f;
        /// <summary>
        /// Minimum padding in world units around each leaf box; a larger caller padding replaces
        /// it.
        /// </summary>
        private const float VisibilityPadding = .04f;

        /// <summary>
        /// Rebuilt from scratch on each refresh, so a door that despawns disappears from the list
        /// within one refresh window.
        /// </summary>
        private readonly List<Leaf> _leaves = new List<Leaf>();

        /// <summary>
        /// Returns at once while the cache is fresh; otherwise it scans every DoorLock in the scene
        /// and keeps only renderers that the shared door-leaf rules accept.
        /// </summary>
        private void Refresh()
        {
            if (Time.time < _nextRefresh)
            {
                return;
            }

            _nextRefresh = Time.time + RefreshSeconds;
            _leaves.Clear();

            foreach (DoorLock door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
            {
                if (door == null
                    || !door.isActiveAndEnabled
                    || !door.IsSpawned)
                {
                    continue;
                }

                // Searching from the network object's root also reaches renderers that are
                // siblings of the DoorLock component, not only its children.
                Transform doorRoot = door.NetworkObject != null
                    ? door.NetworkObject.transform
                    : door.transform;

                // Inactive children are included here; activity is judged by IsDoorLeafCandidate,
                // which receives activeInHierarchy and enabled.
                foreach (MeshRenderer renderer in doorRoot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer == null)
                    {
                        continue;
                    }

                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    Mesh mesh = filter != null ? filter.sharedMesh : null;

                    if (mesh == null)
                    {
                        continue;
                    }

                    Vector3 rendererSize = renderer.bounds.size;
                    // Takes the larger of the x and z sizes so a leaf counts the same whichever
                    // horizontal axis it is turned along.
                    float horizontal = Mathf.Max(rendererSize.x, rendererSize.z);

                    if (RaptorDoorBreakRules.IsDoorLeafCandidate(
                        renderer.name,
                        mesh.name,
                        renderer.gameObject.activeInHierarchy,
                        renderer.enabled,
                        rendererSize.y,
                        horizontal))
                    {
                        // Stores the mesh's local-space bounds, which Blocks later pairs with the
                        // transform's current pose.
                        _leaves.Add(new Leaf(
                            door,
                            renderer.transform,
                            mesh.bounds));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the segment crosses any closed leaf, with hitDistance set to the
        /// nearest entry distance in world units; otherwise hitDistance stays positive infinity.
        /// </summary>
        internal bool Blocks(
            Vector3 start,
            Vector3 end,
            float worldPadding,
            out float hitDistance)
        {
            hitDistance = float.PositiveInfinity;
            float worldLength = Vector3.Distance(start, end);

            // A near-zero segment has no direction to clip along, so it never counts as blocked.
            if (worldLength < .0001f)
            {
                return false;
            }

            Refresh();

            foreach (Leaf leaf in _leaves)
            {
                // Open state is checked on every query because the cached list can be up to
                // RefreshSeconds old.
                if (leaf.Door == null || leaf.Transform == null || RaptorDoorBreaker.IsOpen(leaf.Door))
                {
                    continue;
                }

                Vector3 localStart = leaf.Transform.InverseTransformPoint(start);
                Vector3 localEnd = leaf.Transform.InverseTransformPoint(end);
                Bounds bounds = leaf.Bounds;
                Vector3 scale = leaf.Transform.lossyScale;
                float padding = Mathf.Max(VisibilityPadding, worldPadding);

                // Turns world padding into local units on each axis: padding .04 with lossy scale
                // (2, 1, .5) gives local padding (.02, .04, .08). The .0001 floor prevents
                // division by zero.
                Vector3 localPadding = new Vector3(
                    padding / Mathf.Max(.0001f, Mathf.Abs(scale.x)),
                    padding / Mathf.Max(.0001f, Mathf.Abs(scale.y)),
                    padding / Mathf.Max(.0001f, Mathf.Abs(scale.z)));
                Vector3 min = bounds.center - bounds.extents - localPadding;
                Vector3 max = bounds.center + bounds.extents + localPadding;

                if (RaptorTongueDoorRules.FirstIntersection(
                    localStart.x, localStart.y, localStart.z,
                    localEnd.x, localEnd.y, localEnd.z,
                    min.x, min.y, min.z,
                    max.x, max.y, max.z,
                    out float fraction))
                {
                    // The fraction is measured along the local segment, which maps linearly onto
                    // the world segment, so multiplying by worldLength gives a world distance.
                    hitDistance = Mathf.Min(hitDistance, fraction * worldLength);
                }
            }

            return !float.IsPositiveInfinity(hitDistance);
        }

        private readonly struct Leaf
        {
            internal readonly DoorLock Door;
            internal readonly Transform Transform;
            internal readonly Bounds Bounds;

            internal Leaf(DoorLock door, Transform transform, Bounds bounds)
            {
                Door = door;
                Transform = transform;
                Bounds = bounds;
            }
        }
    }

    internal static class RaptorTongueDoorRules
    {
        /// <summary>
        /// Clips the parameter range [0, 1] of the segment against each axis slab in turn. Fraction
        /// is the parameter where the segment enters the box, and it is 0 when the start already
        /// lies inside. Example: x from -1 to 1 against [.5, 2] gives enter .75 and exit 1.5, which
        /// is clamped to 1.
        /// </summary>
        internal static bool FirstIntersection(
            float sx, float sy, float sz,
            float ex, float ey, float ez,
            float minX, float minY, float minZ,
            float maxX, float maxY, float maxZ,
            out float fraction)
        {
            float enter = 0.0f;
            float exit = 1.0f;

            if (!Clip(sx, ex - sx, minX, maxX, ref enter, ref exit)
                || !Clip(sy, ey - sy, minY, maxY, ref enter, ref exit)
                || !Clip(sz, ez - sz, minZ, maxZ, ref enter, ref exit))
            {
                fraction = 0.0f;
                return false;
            }

            fraction = enter;
            return true;
        }

        private static bool Clip(
            float start, float movement,
            float minimum, float maximum,
            ref float enter, ref float exit)
        {
            // A segment parallel to this slab can only hit the box if its start already lies
            // between the slab's bounds.
            if (Math.Abs(movement) < 1e-6f)
            {
                return start >= minimum && start <= maximum;
            }

            float candidateEnter = (minimum - start) / movement;
            float candidateExit = (maximum - start) / movement;
            // Negative movement reverses which bound is reached first, so the two values are
            // swapped to keep enter at or below exit.
            if (candidateEnter > candidateExit)
            {
                float swap = candidateEnter;
                candidateEnter = candidateExit;
                candidateExit = swap;
            }

            if (candidateEnter > enter) enter = candidateEnter;
            if (candidateExit < exit) exit = candidateExit;
            // The range becomes empty once the latest entry passes the earliest exit, which means
            // the segment misses the box.
            return enter <= exit;
        }
    }
}
