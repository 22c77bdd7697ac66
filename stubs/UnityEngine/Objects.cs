// Stand-in for Unity's object model (Object, GameObject, Component, Transform, MonoBehaviour), written for this mod's callers.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        internal int id = ++lastId;
        internal bool destroyed;
        private string objName = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objName;
        internal virtual void SetName(string value) { objName = value; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        // Inside a frame the object goes at the end of the frame; outside a frame at once.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (Engine.InFrame) Engine.PendingDestroy.Add(obj);
            else Engine.DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) { if (obj != null) Engine.DestroyNow(obj); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the target alive when a new scene
        /// is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)src == null)
            {
                Object copy = original is Material m ? new Material(m) : original.CloneRaw();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var born = new List<MonoBehaviour>();
            GameObject go = CloneTree(src, map, born);
            go.name = src.name + "(Clone)";
            foreach (Object o in map.Values) if (o is Component c && !(c is Transform)) Remap(c, map);
            Transform st = src.transform, t = go.transform;
            if (parent == null || instantiateInWorldSpace) t.SetPositionAndRotation(st.position, st.rotation);
            if (parent != null) t.SetParent(parent, instantiateInWorldSpace);
            foreach (MonoBehaviour b in born) Engine.Register(b);
            foreach (MonoBehaviour b in born) Engine.Awake(b);
            return original is GameObject ? (T)(Object)go : (T)map[original];
        }

        internal Object CloneRaw()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++lastId;
            o.destroyed = false;
            return o;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<MonoBehaviour> born)
        {
            var go = new GameObject(src.name) { active = src.active, layer = src.layer, tag = src.tag };
            Transform s = src.transform, t = go.transform;
            t.lp = s.lp; t.lr = s.lr; t.ls = s.ls;
            map[src] = go;
            map[s] = t;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var k = (Component)c.CloneRaw();
                k.go = go;
                k.OnCloned();
                go.components.Add(k);
                map[c] = k;
                if (k is MonoBehaviour mb) born.Add(mb);
            }
            foreach (Transform child in s.children) CloneTree(child.gameObject, map, born).transform.SetParentRaw(t);
            return go;
        }

        // References to objects inside the cloned tree point to their clones, as Unity does.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object n)
                        && f.FieldType.IsInstanceOfType(n))
                        f.SetValue(c, n);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public Transform transform => go?.transform;
        public GameObject gameObject => go;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        internal override string GetName() => (object)go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if ((object)go != null) go.name = value; else base.SetName(value); }
        internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        /// <summary>
        /// Setting this only stores the flag here, while Unity also calls OnEnable or OnDisable on
        /// the behaviour when the value changes.
        /// </summary>
        public bool enabled { get => on; set => on = value; }
        public bool isActiveAndEnabled => on && !destroyed && (object)go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool engineStarted;
        internal int engineOrder;
        internal override void OnCloned() { engineStarted = false; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal readonly bool asset;
        private readonly Transform tr;

        public GameObject(string name) : this(name, false) { }
        // An asset is not in the scene (no Find, no frame calls) until it is instantiated.
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            this.asset = asset;
            tr = new Transform { go = this };
            components.Add(tr);
            if (!asset) Engine.Scene.Add(this);
        }

        public Transform transform => tr;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && ((object)tr.parentT == null || tr.parentT.go.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
        /// behaviours whose active state this changes.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b && !asset)
            {
                Engine.Register(b);
                Engine.Awake(b);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        // Depth first, self first; inactive objects (and what is under them) only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (!c.destroyed && c is T t) list.Add(t);
            foreach (Transform child in tr.children) child.go.Collect(list, includeInactive);
        }

        public static GameObject Find(string name)
        {
            // A name containing '/' is compared whole here, while Unity reads it as a path through
            // the hierarchy.
            foreach (GameObject g in Engine.Scene) if (!g.destroyed && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            g.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Transform : Component
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => (object)parentT == null ? lp : parentT.TransformPoint(lp);
            set => lp = (object)parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => (object)parentT == null ? lr : (parentT.rotation * lr).normalized;
            set => lr = ((object)parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => (object)parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        // A direct child by name; "a/b" goes down one level per part.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.go.name == part) { next = c; break; }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == this || (parent != null && parent.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            SetParentRaw(parent);
            if (!worldPositionStays) return;
            position = wp;
            rotation = wr;
            ls = (object)parentT == null ? ws : Div(ws, parentT.lossyScale);
        }
        internal void SetParentRaw(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 v = lp + lr * Vector3.Scale(ls, position);
            return (object)parentT == null ? v : parentT.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 v = (object)parentT == null ? position : parentT.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(lr) * (v - lp), ls);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.parentT) if (t == parent) return true;
            return false;
        }
        private static Vector3 Div(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }
}
