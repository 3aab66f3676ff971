// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Transform), written from the documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of engine objects: a destroyed object compares equal to null.</summary>
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public static bool operator ==(Object a, Object b) { bool an = a is null || a.destroyed, bn = b is null || b.destroyed; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object x ? this == x : o == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Marks for destruction at the end of the frame (deferred, as in Unity).</summary>
        public static void Destroy(Object o) { if (o) Behaviours.pendingDestroy.Add(o); }
        /// <summary>
        /// The delay is ignored: the object joins the same end-of-frame destroy list as Destroy(o),
        /// whereas Unity waits the given number of seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (o) Behaviours.Kill(o); }
        /// <summary>A copy: GameObjects (and components) clone their whole hierarchy; meshes and materials copy their data.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        static Object Clone(Object o, Transform parent)
        {
            if (!o) throw new ArgumentException("The Object you want to instantiate is null.");
            if (o is GameObject go) return GameObject.CloneTree(go, parent);
            if (o is Component c) { GameObject.CloneTree(c.gameObject, parent, out var map); return map[c]; }
            var copy = o.CloneAsset(); copy.name = o.name + "(Clone)"; return copy;
        }
        internal virtual Object CloneAsset() { var c = (Object)MemberwiseClone(); c.id = ++nextId; return c; }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        /// <summary>Active scene objects of type T (GameObjects or components), in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var r = new List<T>();
            foreach (var g in GameObject.all.ToArray())
            {
                if (!g.Live || !g.activeInHierarchy) continue;
                if (g is T gt) r.Add(gt);
                foreach (var c in g.components) if (c is T t && !c.destroyed) r.Add(t);
            }
            return r.ToArray();
        }
    }

    public enum FindObjectsSortMode { None }
    /// <summary>
    /// Only two of Unity's primitive shapes are declared here; Sphere, Capsule, Cylinder and Plane
    /// are absent, so CreatePrimitive can only build a cube or a quad.
    /// </summary>
    public enum PrimitiveType { Cube, Quad }
    public enum Space { World, Self }

    /// <summary>A scene node: name, active flag, layer, tag, a Transform and its components.</summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool template; // a Resources prefab: out of the scene, runs no messages
        bool active = true;
        public int layer;
        /// <summary>
        /// Any string is accepted here; Unity throws when a tag is assigned that is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] types) : this(name, false) { foreach (var t in types) AddComponent(t); }
        internal GameObject(string name, bool template)
        {
            this.name = name; this.template = template; transform = new Transform(); transform.go = this; components.Add(transform); all.Add(this);
        }
        /// <summary>In the scene: not destroyed and not part of a prefab template.</summary>
        internal bool Live { get { if (destroyed) return false; var t = transform; while (t.parent != null) t = t.parent; return !t.go.template; } }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.go.activeInHierarchy);
        /// <summary>Sets the active flag; behaviours below get Awake/OnEnable/OnDisable as their active state changes.</summary>
        public void SetActive(bool value) { if (active == value) return; active = value; Behaviours.RefreshTree(transform); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this; components.Add(c);
            if (c is MonoBehaviour mb) Behaviours.all.Add(mb);
            if (c is Behaviour b) Behaviours.Refresh(b);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) { foreach (var c in components) if (!c.destroyed && t.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        /// <summary>A unit primitive with MeshFilter, MeshRenderer (default material) and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>(); else g.AddComponent<MeshCollider>();
            return g;
        }
        internal static GameObject CloneTree(GameObject src, Transform parent) => CloneTree(src, parent, out _);
        /// <summary>Deep copy of a hierarchy: names, flags, local TRS, components with their fields (references inside the tree remapped); then the copy's messages run.</summary>
        internal static GameObject CloneTree(GameObject src, Transform parent, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            Behaviours.hold++;
            GameObject root;
            try
            {
                root = Copy(src, map, true);
                var t = root.transform; var s = src.transform;
                if (parent != null) t.SetParent(parent, false);
                else { t.localPosition = s.position; t.localRotation = s.rotation; }
                foreach (var pair in map) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            }
            finally { Behaviours.hold--; }
            Behaviours.RefreshTree(root.transform);
            return root;
        }
        static GameObject Copy(GameObject src, Dictionary<Object, Object> map, bool isRoot)
        {
            var g = new GameObject(isRoot ? src.name + "(Clone)" : src.name, false) { layer = src.layer, tag = src.tag, active = src.active };
            map[src] = g; map[src.transform] = g.transform;
            var s = src.transform; var t = g.transform;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            foreach (var c in src.components) if (!(c is Transform) && !c.destroyed)
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true); n.go = g; g.components.Add(n); map[c] = n;
                if (n is MonoBehaviour mb) Behaviours.all.Add(mb);
            }
            foreach (Transform child in s) { var cg = Copy(child.go, map, false); cg.transform.SetParent(t, false); }
            return g;
        }
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            bool engine = src.GetType().Assembly == typeof(Object).Assembly;
            for (var type = src.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (type == typeof(MonoBehaviour) || f.IsInitOnly || (!engine && type != typeof(Behaviour) && !JsonUtility.Serialized(f))) continue;
                    var v = f.GetValue(src);
                    if (v is Object o && map.TryGetValue(o, out var m)) v = m;
                    else if (v is Array a) v = a.Clone();
                    f.SetValue(dst, v);
                }
        }
    }

    /// <summary>A part attached to a GameObject; name and tag are the GameObject's.</summary>
    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        /// <summary>Self first, then depth-first; inactive GameObjects skipped unless includeInactive; disabled components included.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var r = new List<T>(); Collect(transform, includeInactive, r); return r.ToArray(); }
        static void Collect<T>(Transform t, bool inactive, List<T> r)
        {
            if (!inactive && !t.go.activeInHierarchy) return;
            foreach (var c in t.go.components) if (!c.destroyed && c is T x) r.Add(x);
            foreach (var ch in t.children) Collect(ch, inactive, r);
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    /// <summary>Position, rotation and scale relative to the parent; enumerates its direct children.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        Vector3 lp, ls = Vector3.one; Quaternion lr = Quaternion.identity;
        internal Transform() { }
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);
        public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(lp, lr, ls); return _parent == null ? m : _parent.localToWorldMatrix * m; } }
        public Vector3 position { get => _parent == null ? lp : _parent.TransformPoint(lp); set => lp = _parent == null ? value : _parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => _parent == null ? lr : _parent.rotation * lr; set => lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? ls : Vector3.Scale(_parent.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        /// <summary>Local point to world: scale, rotate, translate, then the same for each parent.</summary>
        public Vector3 TransformPoint(Vector3 p) { p = lp + lr * Vector3.Scale(ls, p); return _parent == null ? p : _parent.TransformPoint(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { if (_parent != null) p = _parent.InverseTransformPoint(p); return Unscale(Quaternion.Inverse(lr) * (p - lp)); }
        public Vector3 TransformVector(Vector3 v) { v = lr * Vector3.Scale(ls, v); return _parent == null ? v : _parent.TransformVector(v); }
        Vector3 Unscale(Vector3 v) => new Vector3(D(v.x, ls.x), D(v.y, ls.y), D(v.z, ls.z));
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>Re-parents; worldPositionStays keeps the world pose (scale approximately, as Unity), else the local values stay.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (var a = p; a != null; a = a._parent) if (a == this) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            _parent?.children.Remove(this); _parent = p; p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null) { var ps = p.lossyScale; ls = new Vector3(D(ws.x, ps.x), D(ws.y, ps.y), D(ws.z, ps.z)); } else ls = ws;
            }
            Behaviours.RefreshTree(this);
        }
        static float D(float a, float b) => b == 0 ? a : a / b;
        /// <summary>Rotates about an axis by degrees: Space.Self post-multiplies the local rotation, Space.World pre-multiplies the world rotation.</summary>
        public void Rotate(Vector3 axis, float angle, Space s = Space.Self)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (s == Space.Self) lr = lr * q; else rotation = q * rotation;
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { var d = target - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
        /// <summary>Direct child by name (or a/b path), inactive ones included.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        internal void Detach() { _parent?.children.Remove(this); _parent = null; }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
