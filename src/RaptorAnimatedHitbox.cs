/*
 * Keeps a capsule collider stretched between two animated bones: on Start and every LateUpdate it
 * moves this object to the bones' midpoint, aims its Y axis along them, and sizes the capsule to
 * span both bones plus one radius past each end.
 */
using UnityEngine;

namespace LethalRaptor
{
    [DefaultExecutionOrder(100)]
    public sealed class RaptorAnimatedHitbox : MonoBehaviour
    {
        public Transform StartBone;
        public Transform EndBone;
        public CapsuleCollider Capsule;
        public float Radius = 0.25f;

        private void Start() => SnapToBones();
        private void LateUpdate() => SnapToBones();

        internal void SnapToBones()
        {
            if (StartBone == null || EndBone == null || Capsule == null) { return; }
            Vector3 start = StartBone.position;
            Vector3 end = EndBone.position;
            Vector3 delta = end - start;
            float length = delta.magnitude;
            transform.position = (start + end) * 0.5f;
            // Below 0.0001 apart the direction is undefined, so the previous rotation is kept.
            if (length > 0.0001f) { transform.rotation = Quaternion.FromToRotation(Vector3.up, delta / length); }
            Capsule.direction = 1;
            Capsule.center = Vector3.zero;
            Capsule.radius = Radius;
            Capsule.height = Mathf.Max(Radius * 2f, length + Radius * 2f);
        }
    }
}
