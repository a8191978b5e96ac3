// Stand-in for the Unity engine (UnityEngine): the maths, objects with Unity's null and life cycle, and the
// clock, written for PenPosts from how it calls them. Physics and rendering are in UnityPhysics.cs. Not Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's maths types, object life cycle and game loop so game code can run outside
    /// the engine. GameObjects go into a static list, components hang off them, and Transforms form
    /// a parent tree whose matrices give world positions. Awake runs through reflection once an
    /// object is in the scene and active, and Update runs on each PlayerLoop.Frame. Destroying an
    /// object sends OnDestroy and marks it, so the overridden == and bool conversion treat it as
    /// null. Changes to hierarchy, activity, components or local transforms notify Physics.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float this[int i]
        {
            get { return i == 0 ? x : i == 1 ? y : i == 2 ? z : throw new IndexOutOfRangeException(); }
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else throw new IndexOutOfRangeException(); }
        }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = axis.normalized;
            float h = degrees * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }

        // Unity's order: about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            Vector3 r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromColumns(r, u, f);
        }

        private static Quaternion FromColumns(Vector3 c0, Vector3 c1, Vector3 c2)
        {
            float m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q;
        }

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 r = this * Vector3.right, u = this * Vector3.up, f = this * Vector3.forward;
                // The matrix's second row is (r.y, u.y, f.y): -sin(x), and the angles about z and y from the rest.
                float ax = (float)Math.Asin(Mathf.Clamp(-f.y, -1f, 1f));
                float ay = (float)Math.Atan2(f.x, f.z);
                float az = (float)Math.Atan2(r.y, u.y);
                return new Vector3(Deg(ax), Deg(ay), Deg(az));
            }
        }

        private static float Deg(float rad)
        {
            float d = rad * Mathf.Rad2Deg % 360f;
            return d < 0f ? d + 360f : d;
        }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public float this[int row, int col]
        {
            get
            {
                // An out-of-range row or column reads m33 here, where Unity throws
                // IndexOutOfRangeException.
                switch (row * 4 + col)
                {
                    case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                    case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                    case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                    case 12: return m30; case 13: return m31; case 14: return m32; default: return m33;
                }
            }
            set
            {
                // An out-of-range row or column writes m33 here, where Unity throws
                // IndexOutOfRangeException.
                switch (row * 4 + col)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break;
                }
            }
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Vector3 r = rot * Vector3.right * scale.x, u = rot * Vector3.up * scale.y, f = rot * Vector3.forward * scale.z;
            return new Matrix4x4
            {
                m00 = r.x, m10 = r.y, m20 = r.z,
                m01 = u.x, m11 = u.y, m21 = u.z,
                m02 = f.x, m12 = f.y, m22 = f.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f
            };
        }

        public static Matrix4x4 Translate(Vector3 v) => TRS(v, Quaternion.identity, Vector3.one);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 m = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    m[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return m;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives zeros, as Unity does.
        public Matrix4x4 inverse
        {
            get
            {
                double[,] a = new double[4, 8];
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                    a[i, 4 + i] = 1.0;
                }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-12) return new Matrix4x4();
                    for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                    double d = a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        double f = a[r, c];
                        if (f == 0.0) continue;
                        for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                    }
                }
                Matrix4x4 m = new Matrix4x4();
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) m[i, j] = (float)a[i, 4 + j];
                return m;
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        /// <summary>
        /// The comparison is exact per channel here, while Unity's Color equality allows a small
        /// tolerance.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public bool Contains(Vector3 p) => Math.Abs(p.x - center.x) <= extents.x && Math.Abs(p.y - center.y) <= extents.y && Math.Abs(p.z - center.z) <= extents.z;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int s_nextId;
        private int m_id;
        private string m_name = "";
        internal bool m_destroyed;

        public Object() { m_id = ++s_nextId; }

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;
        internal void NewId() { m_id = ++s_nextId; m_destroyed = false; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        /// <summary>
        /// Two different destroyed objects compare equal here, where Unity compares them by
        /// reference and finds them unequal; a destroyed object still equals null in both.
        /// </summary>
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Dead(this);
        public override int GetHashCode() => m_id;

        public static void Destroy(Object o)
        {
            // Destruction takes effect at once here, including OnDestroy and removal from the live
            // list, while Unity's Destroy waits until the end of the frame. Destroying a Transform
            // removes it like any other component, while Unity refuses and logs an error.
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.m_destroyed = true;
        }

        /// <summary>
        /// The body is empty, so the call has no effect here; Unity marks the object so that it
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Instantiate(original, parent, true, position, rotation);

        private static T Instantiate<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can also instantiate other Object types, such as ScriptableObjects, but this
            // stub throws for anything that is not a GameObject or component.
            if (source == null) throw new NotSupportedException("only GameObjects and components are instantiated here");
            GameObject copy = GameObject.Clone(source, parent, placed, position, rotation);
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.Live())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.Components)
                    if (c is T t && (!(c is Behaviour b) || b.enabled)) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool m_active = true;
        internal bool m_prefab;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            s_all.Add(this);
        }

        /// <summary>Stand-in helper: a prefab, an object that isn't in the scene (no Awake, no Update, not found).</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { m_prefab = true };

        public GameObject gameObject => this;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !m_destroyed && (transform.parent == null ? !m_prefab : transform.parent.gameObject.InScene);

        /// <summary>The live objects of the scene and the prefabs, in the order they were made.</summary>
        internal static List<GameObject> Live()
        {
            var live = new List<GameObject>();
            foreach (GameObject go in s_all) if (go.InScene) live.Add(go);
            return live;
        }

        /// <summary>Stand-in helper: every object goes, the scene's and the prefabs.</summary>
        internal static void DestroyAll()
        {
            foreach (GameObject go in s_all.ToArray()) if (go.transform.parent == null) go.DestroyTree();
            s_all.Clear();
        }

        /// <summary>
        /// Only a pending Awake runs on activation here; Unity also sends OnEnable when an object
        /// is activated and OnDisable when it is deactivated.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            Physics.Changed();
            if (value) Wake();
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            Components.Add(c);
            Physics.Changed();
        }

        // Awake for each behaviour that hasn't had it, once its object is live and active.
        internal void Wake()
        {
            if (!InScene || !activeInHierarchy) return;
            foreach (Component c in Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_awoken && !c.m_destroyed) mb.RunAwake();
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && InScene && activeInHierarchy) mb.RunAwake();
            return c;
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in Components) if (c is T t && !c.m_destroyed) found.Add(t);
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.m_awoken) mb.Call("OnDestroy");
            Components.Remove(c);
            c.m_destroyed = true;
            Physics.Changed();
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_awoken) mb.Call("OnDestroy");
                c.m_destroyed = true;
            }
            transform.SetParent(null, true);
            m_destroyed = true;
            s_all.Remove(this);
            Physics.Changed();
        }

        // A copy of the object and its children, with references inside the copied tree pointed at the copies.
        internal static GameObject Clone(GameObject source, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object o in map.Values)
            {
                if (!(o is Component c) || c is Transform) continue;
                for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object v && map.TryGetValue(v, out Object mapped)) f.SetValue(c, mapped);
            }
            copy.transform.SetParent(parent, false);
            if (placed) copy.transform.SetPositionAndRotation(position, rotation);
            copy.Wake();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.Components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component cc = c.Copy();
                if (cc is MonoBehaviour mb) mb.m_awoken = false;
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal Component Copy()
        {
            // Every field is copied shallowly, private ones included, so the copy and the original
            // share the same list and array instances. Unity clones through serialization instead,
            // giving the copy its own collections and leaving non-serialized fields at their
            // defaults.
            Component c = (Component)MemberwiseClone();
            c.NewId();
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool m_awoken;

        internal void RunAwake()
        {
            m_awoken = true;
            Call("Awake");
        }

        // Unity's messages: the most derived method of that name, public or private, without parameters.
        internal void Call(string message)
        {
            Type type = GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    /// <summary>Unity's log, here the console's error stream.</summary>
    public static class Debug
    {
        public static void LogException(Exception e) => System.Console.Error.WriteLine(e);
    }

    public class Transform : Component
    {
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;
        private Transform m_parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];

        public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; Physics.Moved(); } }
        public Quaternion localRotation { get => m_localRotation; set { m_localRotation = value; Physics.Moved(); } }
        public Vector3 localScale { get => m_localScale; set { m_localScale = value; Physics.Moved(); } }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition);
            set => localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set
            {
                Quaternion p = m_parent == null ? Quaternion.identity : m_parent.rotation;
                localRotation = new Quaternion(-p.x, -p.y, -p.z, p.w) * value;
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, m_parent)) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.Children.Remove(this);
            m_parent = newParent;
            m_parent?.Children.Add(this);
            // Only position and rotation are restored here, while Unity also keeps the world scale
            // when worldPositionStays is true.
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
            Physics.Changed();
            Physics.Moved();
            if (m_parent != null) gameObject.Wake();
        }
    }

    /// <summary>
    /// Stand-in helper, the host's part: the game's loop. Each frame moves the clock and calls Update on every
    /// live, active, enabled behaviour that has had its Awake.
    /// </summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// Only Update is sent. Unity also calls Start before a behaviour's first Update and sends
        /// FixedUpdate and LateUpdate, but this loop sends none of these.
        /// </summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (GameObject go in GameObject.Live())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awoken && mb.enabled && !mb.m_destroyed && !go.m_destroyed) mb.Call("Update");
            }
        }

        /// <summary>Runs frames for this many seconds of game time.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Frame(deltaTime);
        }

        /// <summary>Ends the world: every object goes (OnDestroy runs); the clock goes on.</summary>
        public static void Clear() => GameObject.DestroyAll();
    }
}
