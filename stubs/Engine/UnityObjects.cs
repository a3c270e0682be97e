// Stand-in for UnityEngine's object model: Object (registry for the Find* calls, Unity's "== null" for destroyed objects,
// Instantiate copying a hierarchy), GameObject, Component, Transform (parent/children, local and world pose), Behaviour,
// MonoBehaviour (Awake/Start/Update/OnGUI... found by name as Unity does; EngineHost calls them), Resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum PrimitiveType { Sphere, Capsule }
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        static int _nextId;
        /// <summary>Every live object by instance id (destroyed ones leave it).</summary>
        internal static readonly SortedDictionary<int, Object> Registry = new();
        int _id;
        internal bool Destroyed;

        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public Object() { Register(); }
        public Object(IntPtr pointer) : base(pointer) { Register(); }
        void Register() { _id = ++_nextId; Registry[_id] = this; }

        public int GetInstanceID() => _id;

        static bool Dead(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Destroyed;
        public override int GetHashCode() => _id;

        // ---- destroy ----
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// Object.Destroy above lands here too, so objects die at once. Unity's Destroy waits until
        /// after the current Update loop. Here, OnDisable and OnDestroy have run, and the object
        /// compares equal to null, before the call returns.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var ch in go.transform.Children.ToArray()) DestroyImmediate(ch.gameObject);
                go.transform.Parent?.Children.Remove(go.transform);
                go.transform.Parent = null;
                foreach (var c in go.Components.ToArray()) c.Kill();
                go.Components.Clear();
                go.Kill();
            }
            else if (obj is Transform) throw new InvalidOperationException("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c) { c.gameObject?.Components.Remove(c); c.Kill(); }
            else obj.Kill();
        }
        internal void Kill()
        {
            if (this is MonoBehaviour mb && mb.Awoken) { if (mb.enabled && mb.gameObject.activeInHierarchy) EngineHost.Call(mb, "OnDisable"); EngineHost.Call(mb, "OnDestroy"); }
            Destroyed = true;
            Registry.Remove(_id);
        }

        /// <summary>The one scene is never unloaded here: every object stays.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- find ----
        static bool Findable(Object o, bool includeInactive) => includeInactive || o switch
        {
            GameObject g => g.activeInHierarchy && g.scene.IsValid(),
            Component c => c.gameObject != null && c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid(),
            _ => true
        };
        internal static IEnumerable<Object> All(Type t, bool includeInactive)
            => Registry.Values.Where(o => t.IsInstanceOfType(o) && Findable(o, includeInactive)).ToArray();

        /// <summary>
        /// The sort mode is ignored. Results come from the sorted registry in ascending instance-id
        /// order, which is creation order, while Unity leaves the order unsorted under None.
        /// </summary>
        public static Il2CppReferenceArray<Object> FindObjectsByType(Il2CppSystem.Type type, FindObjectsSortMode sortMode)
            => All(type.Managed, false).ToArray();
        public static Il2CppArrayBase<T> FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => new Il2CppReferenceArray<T>(All(typeof(T), false).Cast<T>().ToArray());
        public static Object FindFirstObjectByType(Il2CppSystem.Type type) => All(type.Managed, false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => (T)All(typeof(T), false).FirstOrDefault();

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation);

        static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                var go = CloneTree(srcGo, map);
                go.name = srcGo.name + "(Clone)";
                var t = go.transform;
                if (pos.HasValue) { t.SetParent(parent, false); t.position = pos.Value; t.rotation = rot.Value; }
                else if (parent != null) t.SetParent(parent, false);
                foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
                foreach (var mb in map.Values.OfType<MonoBehaviour>()) EngineHost.Awake(mb);
                return map[original];
            }
            var copy = (Object)original.MemberwiseClone();
            copy.Fresh(); copy.name = original.name + "(Clone)";
            return copy;
        }

        void Fresh() { ResetPointer(); Destroyed = false; Register(); OwnCopies(); }
        /// <summary>After a field-by-field copy: take own copies of the collections the object keeps.</summary>
        internal virtual void OwnCopies() { }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            go.Fresh();
            go.IsAsset = false;
            go.Components = new List<Component>();
            map[src] = go;
            foreach (var c in src.Components)
            {
                var cc = (Component)c.MemberwiseClone();
                cc.Fresh();
                cc.gameObject = go;
                if (cc is MonoBehaviour mb) { mb.Awoken = false; mb.Started = false; }
                go.Components.Add(cc);
                map[c] = cc;
            }
            var t = go.transform;
            t.Parent = null;
            t.Children = new List<Transform>();
            foreach (var ch in src.transform.Children)
            {
                var cg = CloneTree(ch.gameObject, map);
                cg.transform.Parent = t;
                t.Children.Add(cg.transform);
            }
            return go;
        }

        /// <summary>References inside the copied hierarchy point at the copies, as Unity does.</summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Every instance field of the copy is taken by MemberwiseClone as it stands, private
            // and non-serialized ones included, with collections shared until OwnCopies replaces
            // them, and every field here is remapped. Unity's Instantiate copies and remaps only
            // serialized fields.
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out var nv) && f.FieldType.IsInstanceOfType(nv))
                        f.SetValue(c, nv);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs. Unity's CreateInstance also sends Awake and OnEnable to the
        /// new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> Components = new();
        bool _active = true;
        /// <summary>
        /// Any string is accepted. Unity throws when the tag set is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
        public GameObject(string name, params Il2CppSystem.Type[] components)
        {
            this.name = name;
            var rect = components?.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t.Managed));
            AddComponent(rect ?? Il2CppSystem.Type.From(typeof(Transform)));
            foreach (var t in components ?? Array.Empty<Il2CppSystem.Type>()) if (t != rect) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.Parent == null || transform.Parent.gameObject.activeInHierarchy);
        /// <summary>Assets (prefabs registered with Addressables) are in no scene and Find* skips them.</summary>
        internal bool IsAsset;
        public SceneManagement.Scene scene => transform.root.gameObject.IsAsset ? default : SceneManagement.Scene.Game;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) EngineHost.ActiveChanged(this, !was);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // A sphere gets a plain Collider rather than the SphereCollider Unity adds.
            if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>(); else go.AddComponent<Collider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);
        Component AddComponent(Type t)
        {
            var c = (Component)(t.GetConstructor(Type.EmptyTypes) is { } ctor ? ctor.Invoke(null) : Activator.CreateInstance(t, IntPtr.Zero));
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.Awake(mb);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Il2CppArrayBase<T> GetComponents<T>() => new Il2CppReferenceArray<T>(Components.OfType<T>().ToArray());
        public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.Components.OfType<T>()).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
            => new Il2CppReferenceArray<T>(Tree(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray());

        /// <summary>This object and its descendants, depth first (inactive ones only when asked).</summary>
        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.Children.ToArray())
                foreach (var g in ch.gameObject.Tree(includeInactive)) yield return g;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject?.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject?.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal List<Transform> Children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => Parent;
        public Transform root { get { var t = this; while (t.Parent != null) t = t.Parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.Parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            var wp = position; var wr = rotation; var ws = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            Parent?.Children.Remove(this);
            Parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) EngineHost.ActiveChanged(gameObject, !wasActive);
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        /// <summary>Finds a child by name, or by a path "a/b" below this transform.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 lossyScale => Parent == null ? localScale : Vector3.Scale(Parent.lossyScale, localScale);
        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.TransformPoint(localPosition);
            set => localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => Parent == null ? localRotation : Parent.rotation * localRotation;
            set => localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(rotation) * (p - position); var s = lossyScale;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var l = Quaternion.Inverse(rotation) * v; var s = lossyScale;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These values are stored on their own. In Unity, anchoredPosition moves the transform's
        /// localPosition relative to the anchors and pivot. Here, none of these properties touch
        /// position.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        /// <summary>
        /// Only sizeDelta and pivot count here. Unity also adds the parent rectangle's size times
        /// (anchorMax - anchorMin), so stretched anchors give a larger rect there. Example:
        /// sizeDelta (100, 50) with pivot (0.5, 0.5) gives x -50, y -25, width 100, height 50.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb.Awoken && gameObject.activeInHierarchy) EngineHost.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.All(type.Managed, true).ToArray();
    }
}
