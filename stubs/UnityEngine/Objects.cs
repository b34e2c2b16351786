/*
 * Stand-in for Unity's object model: UnityEngine.Object (instance ids, the == / bool overloads that
 * make destroyed objects equal null, MissingReferenceException from transform / gameObject /
 * GetComponent of a destroyed object, Instantiate, Destroy, DestroyImmediate, DontDestroyOnLoad,
 * FindObjectsByType...), GameObject, Component, Behaviour and MonoBehaviour with Unity's life-cycle
 * messages (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy), called by
 * reflection on private or public methods. A GameObject marked as an asset (stand-in-only
 * GameObject.MarkAsAsset; AssetBundle does it for its prefabs) and everything under it gets no
 * messages; its Instantiate'd clones do. The frame loop itself lives in Loop.cs (EngineLoop).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// HideFlags has no members in this stub, unlike Unity, which defines None, HideInHierarchy,
    /// DontSave and the other flags, so only the default zero value can be stored in hideFlags.
    /// </summary>
    [Flags]
    public enum HideFlags { }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class Object
    {
        private static int s_NextId;
        internal static readonly Dictionary<int, Object> s_Live = new Dictionary<int, Object>();

        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal string m_Name = "";
        internal bool m_DontDestroyOnLoad;

        public Object()
        {
            m_InstanceID = ++s_NextId;
            s_Live[m_InstanceID] = this;
        }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.m_GameObject, null) ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && !ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? CompareBaseObjects(this, o) : (other == null && !IsAlive(this));
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        /// <summary>What Unity throws when script touches an engine member of a destroyed object.</summary>
        internal void ThrowIfDestroyed()
        {
            if (m_Destroyed)
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lNull = !IsAlive(lhs), rNull = !IsAlive(rhs);
            if (lNull && rNull) return true;
            if (lNull || rNull) return false;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        // ---- Instantiate -------------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateInternal(original, null, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)InstantiateInternal(original, null, true, position, rotation);

        private static Object InstantiateInternal(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneAsset();
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = Cloner.CloneHierarchy(srcGo, map);
            clone.m_Name = srcGo.m_Name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null) t.SetParentSilently(parent, worldStays && !position.HasValue);
            if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
            if (clone.activeInHierarchy && !clone.isAsset) Lifecycle.ActivateTree(clone);
            return ReferenceEquals(original, srcGo) ? clone : map[original];
        }

        /// <summary>Copy of a non-GameObject object (material, mesh, clip...): a memberwise copy with a new id.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextId;
            copy.m_Destroyed = false;
            s_Live[copy.m_InstanceID] = copy;
            copy.OnCloned(this);
            return copy;
        }

        /// <summary>Called on a fresh memberwise copy so that it can deep-copy its own mutable state.</summary>
        internal virtual void OnCloned(Object source) { }

        /// <summary>Called when a non-GameObject object (material, mesh...) is destroyed.</summary>
        internal virtual void OnDestroyAsset() { }

        /// <summary>Memberwise copy registered under a new instance id (built-in component shells).</summary>
        internal Object CloneShell()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextId;
            copy.m_Destroyed = false;
            s_Live[copy.m_InstanceID] = copy;
            return copy;
        }

        // ---- Destroy -------------------------------------------------------------------------------

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            Lifecycle.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            bool asset = obj is GameObject g ? g.isAsset : obj is Component c && c.m_GameObject != null && c.m_GameObject.isAsset;
            if (asset && !allowDestroyingAssets)
                throw new InvalidOperationException("Destroying assets is not permitted to avoid data loss.\nIf you really want to remove an asset use DestroyImmediate (theObject, true);");
            Lifecycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
            else target.m_DontDestroyOnLoad = true;
        }

        // ---- Find ----------------------------------------------------------------------------------

        internal static IEnumerable<Object> LiveObjects() => s_Live.Values.Where(o => !o.m_Destroyed).OrderBy(o => o.m_InstanceID).ToList();

        private static bool InScene(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
            if (go == null) return !(o is Component);
            if (go.isAsset) return false;
            return includeInactive || go.activeInHierarchy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// sortMode is ignored in this stub: results always come in ascending instance-id order
        /// from LiveObjects, whereas Unity sorts by instance id only for
        /// FindObjectsSortMode.InstanceID and gives no order for None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => LiveObjects().OfType<T>().Where(o => InScene(o, findObjectsInactive == FindObjectsInactive.Include)).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsAssetRoot;
        private Transform m_Transform;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_Name = name ?? "";
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }

        public Transform transform { get { ThrowIfDestroyed(); return m_Transform; } }
        /// <summary>
        /// This stub stores any int as the layer, unlike Unity, which logs an error and keeps the
        /// old layer for values outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// The setter accepts any string and maps null or empty to "Untagged" in this stub, unlike
        /// Unity, which throws for a tag that is not defined in the project's tag list.
        /// </summary>
        public string tag
        {
            get => m_Tag;
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public bool isStatic { get; set; }

        /// <summary>Stand-in only: true for an asset (prefab) and everything under it: no life-cycle messages.</summary>
        public bool isAsset
        {
            get
            {
                Transform t = m_Transform;
                while (t.m_Parent != null) t = t.m_Parent;
                return t.m_GameObject.m_IsAssetRoot;
            }
        }

        /// <summary>
        /// Stand-in only: marks this GameObject (and so its hierarchy) as a prefab asset, as if loaded
        /// from an asset bundle. Components added to it get no Awake/OnEnable/Start/Update; its
        /// Instantiate'd clones are scene objects and do.
        /// </summary>
        public GameObject MarkAsAsset()
        {
            m_IsAssetRoot = true;
            return this;
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool before = activeInHierarchy;
            if (before && !value && !isAsset) Lifecycle.DeactivateTree(this);
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (!before && after && !isAsset) Lifecycle.ActivateTree(this);
        }

        /// <summary>
        /// This stub neither adds the components named by RequireComponent on the type nor checks
        /// whether this GameObject was destroyed, unlike Unity, which adds the required components
        /// first and throws MissingReferenceException for a destroyed GameObject.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: '" + componentType.Name + "' is not a concrete Component type.");
            if (componentType == typeof(Transform)) return m_Transform;
            var c = Lifecycle.CreateComponent(this, componentType);
            if (activeInHierarchy && !isAsset && c is MonoBehaviour mb) Lifecycle.AwakeAndEnable(mb);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            ThrowIfDestroyed();
            foreach (var c in m_Components) if (Object.IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            ThrowIfDestroyed();
            foreach (var c in m_Components) if (Object.IsAlive(c) && c is T t) return t;
            return default;
        }
        /// <summary>
        /// Unlike GetComponent just above, this and the InChildren/InParent lookups do not call
        /// ThrowIfDestroyed, so on a destroyed GameObject they return results in this stub, whereas
        /// Unity throws MissingReferenceException.
        /// </summary>
        public T[] GetComponents<T>() => m_Components.Where(c => Object.IsAlive(c)).OfType<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_Transform.m_Children.ToArray())
                foreach (var g in child.m_GameObject.SelfAndDescendants(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var mb in GetComponents<MonoBehaviour>()) any |= Lifecycle.InvokeMessage(mb, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { ThrowIfDestroyed(); return m_GameObject; } }
        public Transform transform { get { ThrowIfDestroyed(); return m_GameObject?.transform; } }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public T GetComponent<T>() { ThrowIfDestroyed(); return m_GameObject.GetComponent<T>(); }
        /// <summary>
        /// These Component forwards skip ThrowIfDestroyed in this stub, unlike Unity, which throws
        /// MissingReferenceException when they are called on a destroyed component.
        /// </summary>
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);

        /// <summary>Called on a built-in component's memberwise copy during Instantiate; remaps its references.</summary>
        internal virtual void OnClonedComponent(Component source, Func<Object, Object> remap) { }

        /// <summary>Called right after AddComponent created this built-in component.</summary>
        internal virtual void OnAddedToGameObject() { }

        /// <summary>Called when this built-in component is destroyed.</summary>
        internal virtual void OnDestroyComponent() { }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) Lifecycle.EnabledChanged(mb);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy || m_Destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }
    }

    // ---- Attributes --------------------------------------------------------------------------------

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    /// <summary>
    /// This stub declares only the three public type fields and no constructors, unlike Unity,
    /// which also has constructors taking one, two or three Types, so [RequireComponent(typeof(X))]
    /// works only in Unity and here the fields must be set by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }

    // ---- Instantiate: hierarchy cloning ------------------------------------------------------------

    /// <summary>
    /// Clones a GameObject hierarchy like Unity's Instantiate: every GameObject and component is copied;
    /// built-in components copy their whole state; script components copy their serialized fields
    /// (public or [SerializeField], not [NonSerialized]/readonly/static) deeply, keeping
    /// constructor values for the others; references to objects inside the cloned hierarchy are
    /// pointed at their copies.
    /// </summary>
    internal static class Cloner
    {
        private static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        public static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CreateShells(src, null, map, pairs);
            Func<Object, Object> remap = o => !ReferenceEquals(o, null) && map.TryGetValue(o, out var n) ? n : o;
            foreach (var (s, d) in pairs)
            {
                if (d is Transform) continue;
                if (s.GetType().Assembly == s_EngineAssembly) CopyBuiltIn(s, d, remap);
                else CopyScript(s, d, remap);
            }
            return root;
        }

        private static GameObject CreateShells(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.m_Name);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.isStatic = src.isStatic;
            map[src] = go;
            Transform st = src.transform, dt = go.transform;
            map[st] = dt;
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            if (parent != null) { dt.m_Parent = parent; parent.m_Children.Add(dt); }
            foreach (var c in src.m_Components.ToArray())
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                Component copy;
                if (c.GetType().Assembly == s_EngineAssembly)
                {
                    copy = (Component)c.CloneShell();
                }
                else
                {
                    copy = (Component)Activator.CreateInstance(c.GetType(), true);
                }
                copy.m_GameObject = go;
                go.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in st.m_Children.ToArray())
                if (Object.IsAlive(child)) CreateShells(child.m_GameObject, dt, map, pairs);
            return go;
        }

        private static void CopyBuiltIn(Component s, Component d, Func<Object, Object> remap)
        {
            if (s is Behaviour sb) ((Behaviour)d).m_Enabled = sb.m_Enabled;
            d.OnClonedComponent(s, remap);
        }

        private static void CopyScript(Component s, Component d, Func<Object, Object> remap)
        {
            if (s is Behaviour sb) ((Behaviour)d).m_Enabled = sb.m_Enabled;
            for (Type t = s.GetType(); t != null && t.Assembly != s_EngineAssembly; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    f.SetValue(d, CopyValue(f.GetValue(s), f.FieldType, remap, 0));
                }
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral) return false;
            if (f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) return false;
            return IsSerializableType(f.FieldType, 0);
        }

        private static bool IsSerializableType(Type t, int depth)
        {
            if (depth > 3) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], depth + 1);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer || t == typeof(object)) return false;
            if (t.IsGenericType) return false;
            if (t.Assembly == s_EngineAssembly) return t.IsValueType || t.IsSerializable || t.IsClass && !t.IsAbstract;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            // Plain classes and structs of the game and the mod (Unity wants [Serializable]; be lenient).
            return !t.IsAbstract;
        }

        private static object CopyValue(object v, Type declared, Func<Object, Object> remap, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return remap(uo);
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (depth > 8) return v;
            if (v is Array arr)
            {
                Type et = t.GetElementType();
                var copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), et, remap, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                Type et = t.GetGenericArguments()[0];
                foreach (var item in (IList)v) list.Add(CopyValue(item, et, remap, depth + 1));
                return list;
            }
            if (t.Assembly == s_EngineAssembly && t.IsValueType) return v;
            if (!IsSerializableType(t, 0)) return v;
            object dst;
            try { dst = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { dst = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
            {
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    object fv = f.GetValue(v);
                    if (!IsSerialized(f)) continue; // keeps the constructor's value, as Unity does
                    f.SetValue(dst, CopyValue(fv, f.FieldType, remap, depth + 1));
                }
            }
            return dst;
        }
    }
}
