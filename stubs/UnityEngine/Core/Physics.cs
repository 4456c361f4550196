// Stand-in for the Unity engine: colliders, rigid bodies, joints, layers and the sphere overlap query.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Collide = 2 }

    public class Collider : Component
    {
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public Bounds bounds => LocalBox().Transformed(transform.localToWorldMatrix);
        internal virtual Bounds LocalBox() => new Bounds();
        // The nearest point of the collider's shape to a world point, used by the overlap query.
        internal virtual Vector3 Closest(Vector3 p)
        {
            var m = transform;
            return m.TransformPoint(LocalBox().ClosestPoint(m.InverseTransformPoint(p)));
        }
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (radius * 2));
        internal override Vector3 Closest(Vector3 p)
        {
            var s = transform.lossyScale;
            var c = transform.TransformPoint(center);
            var r = radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            var d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// The capsule has no Closest override and is treated as its bounding box for ClosestPoint
        /// and the overlap query, so points near its rounded ends count as touching it, unlike
        /// Unity, which uses the true capsule shape.
        /// </summary>
        internal override Bounds LocalBox()
        {
            var size = Vector3.one * (radius * 2);
            size[direction] = Math.Max(height, radius * 2);
            return new Bounds(center, size);
        }
    }

    public sealed class Rigidbody : Component
    {
        public float drag { get; set; }
        /// <summary>
        /// Setting position moves the transform at once in this stub; in Unity, Rigidbody.position
        /// takes effect on the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Joint : Component
    {
    }

    public struct LayerMask
    {
        private static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[8] = "piece"; names[9] = "piece_nonsolid"; names[10] = "character"; names[11] = "item"; names[12] = "terrain";
            names[13] = "static_solid"; names[14] = "Default_small"; names[15] = "vehicle"; names[16] = "character_net"; names[17] = "viewblock";
        }
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            var m = 0;
            foreach (var n in layerNames) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            Overlap(position, radius, layerMask, queryTriggerInteraction, found, results.Length);
            found.CopyTo(results);
            return found.Count;
        }

        // Enabled colliders of active objects whose layer is in the mask and whose shape comes within the radius.
        private static void Overlap(Vector3 p, float radius, int mask, QueryTriggerInteraction q, List<Collider> found, int max)
        {
            var triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var go in Engine.objects.ToArray())
            {
                if (found.Count >= max) return;
                if (go.m_destroyed || (mask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                {
                    if (found.Count >= max) return;
                    if (c is Collider col && col.enabled && !col.m_destroyed && (triggers || !col.isTrigger) && (col.Closest(p) - p).sqrMagnitude <= radius * radius)
                        found.Add(col);
                }
            }
        }
    }
}
