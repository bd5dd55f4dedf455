// Stand-in for Unity's physics shapes: bodies, bounds, rays and the sphere, box and capsule colliders, which give
// their world bounds and the closest point on or in them (the point itself when it lies inside), following their
// transform's position, rotation and scale.
using System;

namespace UnityEngine
{
    /// <summary>A physics body: its velocities and position.</summary>
    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Plain fields that nothing here updates: a velocity never moves the body and position is
        /// not kept in step with the transform, whereas Unity's physics step integrates the
        /// velocities and the body's position follows its transform.
        /// </summary>
        public Vector3 linearVelocity, angularVelocity, position;
    }

    public static class Physics
    {
        /// <summary>Hands transform changes to the physics scene; the stand-in has no separate physics scene.</summary>
        public static void SyncTransforms() { }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get { return extents * 2f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public void Expand(float amount) { extents = extents + Vector3.one * (amount * 0.5f); }

        public bool Contains(Vector3 point)
        {
            Vector3 low = min, high = max;
            return point.x >= low.x && point.x <= high.x && point.y >= low.y && point.y <= high.y && point.z >= low.z && point.z <= high.z;
        }

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = Vector3.Min(min, point), high = Vector3.Max(max, point);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }

        /// <summary>Whether the ray meets the box, and how far along it first does (0 from inside).</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            float[] origin = { ray.origin.x, ray.origin.y, ray.origin.z }, direction = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] low = { min.x, min.y, min.z }, high = { max.x, max.y, max.z };
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < low[axis] || origin[axis] > high[axis]) return false;
                    continue;
                }
                float a = (low[axis] - origin[axis]) / direction[axis], b = (high[axis] - origin[axis]) / direction[axis];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>The closest point of the shape to the position: the position itself when it lies inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);
        /// <summary>
        /// Each shape here computes its bounds from the transform whatever enabled is set to,
        /// whereas Unity gives an empty box for a disabled collider or an inactive object.
        /// </summary>
        public abstract Bounds bounds { get; }

        protected Bounds Around(Vector3[] corners)
        {
            var box = new Bounds(corners[0], Vector3.zero);
            foreach (var corner in corners) box.Encapsulate(corner);
            return box;
        }

        protected static float Largest(Vector3 v) { return Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z))); }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private float WorldRadius { get { return radius * Largest(transform.lossyScale); } }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 middle = transform.TransformPoint(center), offset = position - middle;
            return offset.magnitude <= WorldRadius ? position : middle + offset.normalized * WorldRadius;
        }

        public override Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius)); } }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center, half = size * 0.5f;
            local = new Vector3(Math.Clamp(local.x, -half.x, half.x), Math.Clamp(local.y, -half.y, half.y), Math.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(center + local);
        }

        public override Bounds bounds
        {
            get
            {
                var corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    corners[i] = transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                return Around(corners);
            }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        /// <summary>The axis: 0 x, 1 y, 2 z.</summary>
        public int direction = 1;

        private void Segment(out Vector3 top, out Vector3 bottom, out float worldRadius)
        {
            Vector3 scale = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            float along = Math.Abs(direction == 0 ? scale.x : direction == 1 ? scale.y : scale.z);
            float across = direction == 0 ? Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)) : direction == 1 ? Math.Max(Math.Abs(scale.x), Math.Abs(scale.z)) : Math.Max(Math.Abs(scale.x), Math.Abs(scale.y));
            worldRadius = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - worldRadius);
            Vector3 middle = transform.TransformPoint(center), unit = transform.TransformDirection(axis).normalized;
            top = middle + unit * half;
            bottom = middle - unit * half;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 top, out Vector3 bottom, out float worldRadius);
            Vector3 line = top - bottom;
            float t = line.sqrMagnitude < 1e-8f ? 0f : Math.Clamp(Vector3.Dot(position - bottom, line) / line.sqrMagnitude, 0f, 1f);
            Vector3 nearest = bottom + line * t, offset = position - nearest;
            return offset.magnitude <= worldRadius ? position : nearest + offset.normalized * worldRadius;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 top, out Vector3 bottom, out float worldRadius);
                var box = new Bounds(top, Vector3.one * (2f * worldRadius));
                box.Encapsulate(bottom + Vector3.one * worldRadius);
                box.Encapsulate(bottom - Vector3.one * worldRadius);
                return box;
            }
        }
    }
}
