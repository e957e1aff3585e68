// Stand-in for the Unity engine: layers, Physics queries against oriented BoxColliders,
// Collider/BoxCollider/Rigidbody state and Camera viewport math, written for this project;
// not Unity's code. There is no simulation: game code moves things itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The project's layer table.
        static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water";
            Names[5] = "UI"; Names[8] = "character"; Names[9] = "piece"; Names[10] = "terrain";
            Names[11] = "static_solid"; Names[12] = "Default_small"; Names[13] = "item"; Names[14] = "vehicle";
            Names[15] = "character_trigger"; Names[16] = "piece_nonsolid";
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal override void OnAttached() => All.Add(this);
        internal override void OnDetached() => All.Remove(this);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        // The box in world space: centre, rotation and half extents (scale applied).
        internal void World(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            Transform t = transform;
            c = t.TransformPoint(center);
            rot = t.rotation;
            Vector3 s = Vector3.Scale(size, t.lossyScale) * 0.5f;
            half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }

        // Of the box's world bounds only the centre is kept.
        public Bounds bounds
        {
            // Unity's bounds is the world-aligned box that encloses the whole collider, but here
            // the size stays at the Bounds default and only the centre is set.
            get
            {
                World(out var c, out _, out _);
                return new Bounds { center = c };
            }
        }

        // Slab test in the box's own frame. A ray that starts inside the box does not hit it.
        internal bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            World(out var c, out var rot, out var h);
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 o = inv * (origin - c), d = inv * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; }
                if (far < tmax) tmax = far;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > maxDistance) return false;
            hit = new RaycastHit { point = origin + dir * tmin, distance = tmin, collider = this };
            return true;
        }

        // Separating-axis test against another oriented box.
        internal bool Overlaps(Vector3 c2, Quaternion r2, Vector3 h2)
        {
            World(out var c1, out var r1, out var h1);
            Vector3[] a = { r1 * Vector3.right, r1 * Vector3.up, r1 * Vector3.forward };
            Vector3[] b = { r2 * Vector3.right, r2 * Vector3.up, r2 * Vector3.forward };
            var axes = new List<Vector3>(a.Concat(b));
            foreach (var x in a) foreach (var y in b) { var cr = Vector3.Cross(x, y); if (cr.sqrMagnitude > 1E-8f) axes.Add(cr.normalized); }
            Vector3 d = c2 - c1;
            foreach (var ax in axes)
            {
                float ra = h1.x * Mathf.Abs(Vector3.Dot(a[0], ax)) + h1.y * Mathf.Abs(Vector3.Dot(a[1], ax)) + h1.z * Mathf.Abs(Vector3.Dot(a[2], ax));
                float rb = h2.x * Mathf.Abs(Vector3.Dot(b[0], ax)) + h2.y * Mathf.Abs(Vector3.Dot(b[1], ax)) + h2.z * Mathf.Abs(Vector3.Dot(b[2], ax));
                if (Mathf.Abs(Vector3.Dot(d, ax)) > ra + rb) return false;
            }
            return true;
        }
    }

    public class Rigidbody : Component
    {
        Vector3 m_velocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// The velocity is only stored, and nothing moves the body by it, whereas Unity's physics
        /// step would.
        /// </summary>
        public Vector3 linearVelocity { get => m_velocity; set => m_velocity = value; }
    }

    public static class Physics
    {
        static IEnumerable<BoxCollider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in Collider.All.ToArray())
            {
                // Only BoxColliders take part in queries here, while Unity tests every collider
                // shape.
                if (!(c is BoxCollider box) || c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // A trigger is skipped unless Collide is asked for, so UseGlobal acts like Ignore
                // here. Unity resolves UseGlobal by Physics.queriesHitTriggers, which is true by
                // default, so its queries do hit triggers.
                if (c.isTrigger && q != QueryTriggerInteraction.Collide) continue;
                yield return box;
            }
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return Array.Empty<RaycastHit>();
            var hits = new List<RaycastHit>();
            foreach (var box in Candidates(layerMask, queryTriggerInteraction))
                if (box.Raycast(origin, dir, maxDistance, out var hit)) hits.Add(hit);
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        {
            var h = new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z));
            // Since UseGlobal counts as Ignore here, triggers are never returned, whereas Unity's
            // OverlapBox includes them under the default setting.
            return Candidates(layerMask, QueryTriggerInteraction.UseGlobal).Where(b => b.Overlaps(center, orientation, h)).ToArray<Collider>();
        }
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> All = new List<Camera>();
        public float fieldOfView = 60f;
        /// <summary>
        /// This is always the screen's ratio and cannot be set, whereas Unity lets a camera's
        /// aspect be assigned.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        internal override void OnAttached() { base.OnAttached(); All.Add(this); }
        internal override void OnDetached() => All.Remove(this);

        /// <summary>
        /// With no active camera tagged MainCamera, this falls back to the first active camera,
        /// whereas Unity returns null then.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in All)
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    first ??= c;
                }
                return first;
            }
        }

        // x, y: 0..1 across the view (0,0 bottom left); z: distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z;
            if (Mathf.Abs(halfH) < 1E-12f) return new Vector3(0.5f, 0.5f, l.z);
            float halfW = halfH * aspect;
            return new Vector3(0.5f + 0.5f * l.x / halfW, 0.5f + 0.5f * l.y / halfH, l.z);
        }
    }
}
