// Stand-in for the Unity engine's physics: box colliders on layers, line casts and box overlaps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore,
        Collide
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        public abstract Vector3 ClosestPoint(Vector3 position);
    }

    /// <summary>A box around center, size across, turned with its transform (scale is not applied).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Vector3 WorldCenter => transform.position + transform.rotation * center;
        internal Vector3 Half => size * 0.5f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Quaternion rotation = transform.rotation;
            Vector3 local = Quaternion.Inverse(rotation) * (position - WorldCenter);
            Vector3 half = Half;
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return WorldCenter + rotation * clamped;
        }
    }

    public static class Physics
    {
        /// <summary>True when a collider of the mask crosses the segment from start to end.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Only BoxCollider objects are tested, and the queryTriggerInteraction argument is
            // ignored in both casts here.
            foreach (var box in Colliders(layerMask))
            {
                Quaternion inverse = Quaternion.Inverse(box.transform.rotation);
                Vector3 a = inverse * (start - box.WorldCenter);
                Vector3 d = inverse * (end - start);
                Vector3 half = box.Half;
                float tMin = 0f, tMax = 1f;
                bool hit = true;
                for (int i = 0; i < 3 && hit; i++)
                {
                    if (Math.Abs(d[i]) < 1e-8f)
                    {
                        hit = Math.Abs(a[i]) <= half[i];
                        continue;
                    }
                    float t1 = (-half[i] - a[i]) / d[i];
                    float t2 = (half[i] - a[i]) / d[i];
                    tMin = Math.Max(tMin, Math.Min(t1, t2));
                    tMax = Math.Min(tMax, Math.Max(t1, t2));
                    hit = tMin <= tMax;
                }
                // A segment that starts inside a box counts as a hit because tMin starts at 0,
                // unlike Unity's Linecast, which ignores colliders that contain the start point.
                if (hit) return true;
            }
            return false;
        }

        /// <summary>The colliders of the mask that meet the turned box (separating axis test).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3[] axesA = Axes(orientation);
            var result = new List<Collider>();
            foreach (var box in Colliders(layerMask))
            {
                Vector3[] axesB = Axes(box.transform.rotation);
                Vector3 offset = box.WorldCenter - center;
                var tests = new List<Vector3>(axesA.Concat(axesB));
                foreach (var a in axesA)
                    foreach (var b in axesB)
                        tests.Add(Vector3.Cross(a, b));
                bool separated = tests.Any(axis => axis.sqrMagnitude > 1e-8f &&
                    Math.Abs(Vector3.Dot(offset, axis)) > Radius(axesA, halfExtents, axis) + Radius(axesB, box.Half, axis));
                if (!separated) result.Add(box);
            }
            return result.ToArray();
        }

        private static Vector3[] Axes(Quaternion q) => new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };

        private static float Radius(Vector3[] axes, Vector3 half, Vector3 axis)
        {
            return half.x * Math.Abs(Vector3.Dot(axes[0], axis)) + half.y * Math.Abs(Vector3.Dot(axes[1], axis)) + half.z * Math.Abs(Vector3.Dot(axes[2], axis));
        }

        private static IEnumerable<BoxCollider> Colliders(int layerMask)
        {
            return Object.Live.OfType<BoxCollider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.InScene
                && (layerMask & (1 << c.gameObject.layer)) != 0).ToList();
        }
    }
}
