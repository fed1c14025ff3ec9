// Stand-in for the Unity engine's physics queries: colliders, rigidbodies, layers, box overlaps and
// rays against box colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool isTrigger;

        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// Slab test in the box's own space. A ray that starts inside the box does not hit it.
        /// </summary>
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 start = inverse * (origin - transform.TransformPoint(center));
            Vector3 ray = inverse * direction;
            Vector3 half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float extent = Math.Abs(half[axis]);
                if (Math.Abs(ray[axis]) < 1e-8f)
                {
                    if (Math.Abs(start[axis]) > extent)
                    {
                        return false;
                    }
                    continue;
                }
                float first = (-extent - start[axis]) / ray[axis];
                float second = (extent - start[axis]) / ray[axis];
                if (Math.Min(first, second) > near)
                {
                    near = Math.Min(first, second);
                    normal = new(axis == 0 ? 1f : 0f, axis == 1 ? 1f : 0f, axis == 2 ? 1f : 0f);
                    normal *= -Mathf.Sign(ray[axis]);
                }
                far = Math.Min(far, Math.Max(first, second));
            }
            if (near > far || near < 0f || near > maxDistance)
            {
                return false;
            }
            hit = new RaycastHit { point = origin + direction * near, normal = transform.rotation * normal, distance = near, collider = this };
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public static class LayerMask
    {
        private static readonly string[] layers = ["Default", "TransparentFX", "Ignore Raycast", "Players", "Water", "UI", "Room", "Colliders", "NavigationSurface", "MiscLevelGeometry", "Terrain"];

        public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                mask |= layer >= 0 ? 1 << layer : 0;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) =>
            [.. Overlap(center, halfExtents, orientation, layerMask)];

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask)
        {
            int count = 0;
            foreach (Collider collider in Overlap(center, halfExtents, orientation, layerMask))
            {
                if (count == results.Length)
                {
                    break;
                }
                results[count++] = collider;
            }
            return count;
        }

        /// <summary>
        /// The colliders on the mask's layers whose position lies inside the oriented box.
        /// </summary>
        private static IEnumerable<Collider> Overlap(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        {
            Quaternion inverse = Quaternion.Inverse(orientation);
            foreach (Collider collider in Engine.colliders)
            {
                Vector3 local = inverse * (collider.transform.position - center);
                // Only the collider's transform position is tested against the box, not the
                // collider's shape, and triggers are always included. Unity tests the collider's
                // volume, so a large collider whose centre lies outside the box is missed here but
                // found by Unity.
                if ((layerMask & (1 << collider.gameObject.layer)) != 0
                    && Math.Abs(local.x) <= Math.Abs(halfExtents.x)
                    && Math.Abs(local.y) <= Math.Abs(halfExtents.y)
                    && Math.Abs(local.z) <= Math.Abs(halfExtents.z))
                {
                    yield return collider;
                }
            }
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Engine.colliders)
            {
                if (count < results.Length
                    && (layerMask & (1 << collider.gameObject.layer)) != 0
                    && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && collider.Raycast(origin, direction.normalized, maxDistance, out RaycastHit hit))
                {
                    results[count++] = hit;
                }
            }
            return count;
        }
    }
}
