// Stand-in for UnityEngine.Transform, written from the View's calls: a hierarchy whose world position,
// rotation and scale compose through the parents.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Space.World, and Rotate here ignores its relativeTo argument and always turns
    /// in local space.
    /// </summary>
    public enum Space { Self }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.Euler(0, 0, 0);
        public Vector3 localScale { get; set; } = Vector3.one;

        // Only ever set by the View.
        public Vector3 localEulerAngles
        {
            set => localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        // A point in this transform's space, in world space.
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }

        Vector3 InverseTransformPoint(Vector3 world)
        {
            var p = Quaternion.Inverse(localRotation) * ((parent == null ? world : parent.InverseTransformPoint(world)) - localPosition);
            var s = localScale;
            return new Vector3(s.x == 0 ? 0 : p.x / s.x, s.y == 0 ? 0 : p.y / s.y, s.z == 0 ? 0 : p.z / s.z);
        }

        /// <summary>
        /// Keeps localScale as it is, whereas Unity, when worldPositionStays is true, changes it to
        /// keep the world scale.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void LookAt(Vector3 worldPosition)
        {
            var dir = worldPosition - position;
            if (dir.magnitude > 0) rotation = Quaternion.LookRotation(dir);
        }

        // Self is the only space the View rotates in.
        public void Rotate(float x, float y, float z, Space relativeTo) => localRotation = localRotation * Quaternion.Euler(x, y, z);
    }
}
