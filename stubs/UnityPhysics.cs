// Stand-in for Unity's physics (box colliders do the work) and rendering (plain fields), and for
// UnityEngine.Rendering, written for PenPosts from how it calls them. Not Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The layers PenPosts names, at the game's numbers.
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[10] = "piece"; Names[11] = "terrain";
            Names[15] = "static_solid"; Names[16] = "Default_small"; Names[28] = "vehicle";
        }

        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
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
        public bool isTrigger;
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        // where the physics last placed it: world to box, its middle and a ball round it
        internal Matrix4x4 m_toLocal;
        internal Vector3 m_mid;
        internal float m_ball;
        internal int m_placed = -1;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    /// <summary>Queries over the box colliders of live, active objects; a ray that starts inside a box doesn't hit it.</summary>
    public static class Physics
    {
        private static int s_version, s_listed = -1, s_moves;
        private static readonly List<BoxCollider> s_boxes = new List<BoxCollider>();

        internal static void Changed() { s_version++; s_moves++; }
        internal static void Moved() => s_moves++;

        /// <summary>
        /// Only enabled box colliders are gathered, so sphere, capsule and mesh colliders never
        /// take part in any query here, unlike Unity, where every collider type can be hit.
        /// </summary>
        private static List<BoxCollider> Boxes()
        {
            if (s_listed == s_version) return s_boxes;
            s_boxes.Clear();
            foreach (GameObject go in GameObject.Live())
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components)
                        if (c is BoxCollider b && b.enabled && !b.m_destroyed) s_boxes.Add(b);
            s_listed = s_version;
            return s_boxes;
        }

        private static bool Counts(BoxCollider b, int mask, QueryTriggerInteraction q)
            => (mask & (1 << b.gameObject.layer)) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore);

        // The box's placement, worked out again only after something moved.
        private static Matrix4x4 ToLocal(BoxCollider b)
        {
            if (b.m_placed == s_moves) return b.m_toLocal;
            Matrix4x4 world = b.transform.localToWorldMatrix * Matrix4x4.Translate(b.center);
            b.m_toLocal = world.inverse;
            b.m_mid = world.MultiplyPoint3x4(Vector3.zero);
            Vector3 h = b.size * 0.5f;
            b.m_ball = world.MultiplyVector(new Vector3(h.x, 0f, 0f)).magnitude + world.MultiplyVector(new Vector3(0f, h.y, 0f)).magnitude
                + world.MultiplyVector(new Vector3(0f, 0f, h.z)).magnitude;
            b.m_placed = s_moves;
            return b.m_toLocal;
        }

        // Whether the segment from a to b passes within reach of the box's ball.
        private static bool Near(BoxCollider b, Vector3 a, Vector3 to, float reach)
        {
            ToLocal(b);
            Vector3 d = to - a;
            float t = d.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(b.m_mid - a, d) / d.sqrMagnitude) : 0f;
            return (a + d * t - b.m_mid).magnitude <= b.m_ball + reach;
        }

        // Where the segment from o to o + d (box space) enters the box grown by grow, as a fraction; -1 when it doesn't.
        private static float Enter(Vector3 o, Vector3 d, Vector3 half, bool hitFromInside)
        {
            float enter = 0f, exit = 1f;
            bool inside = true;
            for (int k = 0; k < 3; k++)
            {
                if (Math.Abs(o[k]) > half[k]) inside = false;
                if (Math.Abs(d[k]) < 1e-9f)
                {
                    if (Math.Abs(o[k]) > half[k]) return -1f;
                    continue;
                }
                float t0 = (-half[k] - o[k]) / d[k], t1 = (half[k] - o[k]) / d[k];
                if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                enter = Math.Max(enter, t0);
                exit = Math.Min(exit, t1);
                if (enter > exit) return -1f;
            }
            if (inside) return hitFromInside ? 0f : -1f;
            return enter;
        }

        private static Vector3 Grown(BoxCollider b, float radius)
        {
            Vector3 half = b.size * 0.5f;
            if (radius <= 0f) return half;
            // a world radius in the box's own units, axis by axis
            for (int k = 0; k < 3; k++)
            {
                Vector3 axis = Vector3.zero;
                axis[k] = 1f;
                Vector3 world = b.transform.localToWorldMatrix.MultiplyVector(axis);
                half[k] += radius / Math.Max(1e-6f, world.magnitude);
            }
            return half;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool all)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-10f || float.IsNaN(maxDistance)) return hits;
            // An infinite maxDistance is cut to 100000 units here, so boxes farther along the ray
            // are missed, whereas an infinite Unity ray has no such limit.
            float reach = float.IsInfinity(maxDistance) ? 100000f : maxDistance;
            foreach (BoxCollider b in Boxes())
            {
                if (!Counts(b, mask, q) || !Near(b, origin, origin + dir * reach, 0f)) continue;
                Matrix4x4 toLocal = ToLocal(b);
                float t = Enter(toLocal.MultiplyPoint3x4(origin), toLocal.MultiplyVector(dir * reach), b.size * 0.5f, false);
                if (t < 0f) continue;
                hits.Add(new RaycastHit { point = origin + dir * (t * reach), distance = t * reach, collider = b });
            }
            if (!all && hits.Count > 1) hits.Sort((a, c) => a.distance.CompareTo(c.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, q, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, q, true);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        // The capsule's axis, sampled at steps no longer than its radius.
        private static IEnumerable<Vector3> Axis(Vector3 a, Vector3 b, float radius)
        {
            int steps = Math.Max(1, (int)Math.Ceiling((b - a).magnitude / Math.Max(0.05f, radius)));
            for (int i = 0; i <= steps; i++) yield return Vector3.Lerp(a, b, i / (float)steps);
        }

        /// <summary>A capsule swept along direction hits a box (one it overlaps at the start counts as hit).</summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            // Overlap at the start counts as a hit here, whereas Unity's CapsuleCast does not
            // report colliders the capsule already overlaps. The capsule is also tested only as
            // points on its axis against the box grown by the radius, which is square at the
            // corners, where Unity sweeps the exact rounded shape.
            Vector3 sweep = direction.normalized * maxDistance;
            Vector3 mid = (point1 + point2) * 0.5f;
            float spread = radius + (point2 - point1).magnitude * 0.5f;
            foreach (BoxCollider b in Boxes())
            {
                if (!Counts(b, layerMask, q) || !Near(b, mid, mid + sweep, spread)) continue;
                Matrix4x4 toLocal = ToLocal(b);
                Vector3 half = Grown(b, radius);
                Vector3 d = toLocal.MultiplyVector(sweep);
                foreach (Vector3 p in Axis(point1, point2, radius))
                    if (Enter(toLocal.MultiplyPoint3x4(p), d, half, true) >= 0f) return true;
            }
            return false;
        }

        /// <summary>
        /// The capsule is approximated by points along its axis inside the box grown by radius,
        /// which also counts corners that a rounded capsule would miss, where Unity tests the exact
        /// capsule shape.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
        {
            foreach (BoxCollider b in Boxes())
            {
                if (!Counts(b, layerMask, q) || !Near(b, start, end, radius)) continue;
                Matrix4x4 toLocal = ToLocal(b);
                Vector3 half = Grown(b, radius);
                foreach (Vector3 p in Axis(start, end, radius))
                    if (Enter(toLocal.MultiplyPoint3x4(p), Vector3.zero, half, true) >= 0f) return true;
            }
            return false;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, whereas Unity's Shader.Find returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            foreach (var p in source.m_props) m_props[p.Key] = p.Value;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// True only for properties set on this material or copied into it, whereas Unity answers
        /// from the properties its shader declares.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => m_props[name] = value;
        public void SetInt(string name, int value) => m_props[name] = value;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The submesh index is ignored and the whole triangle array is replaced, unlike Unity,
        /// which sets the triangles of the given submesh only.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// Empty here, so no normals are computed, unlike Unity, which recalculates them from the
        /// vertices and triangles.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
                for (int k = 0; k < 3; k++) { min[k] = Math.Min(min[k], v[k]); max[k] = Math.Max(max[k], v[k]); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour { }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
