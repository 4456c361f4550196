// Stand-in for the Unity engine (UnityEngine.Object): identity, null semantics of destroyed objects, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Marks engine bookkeeping fields that Instantiate must not copy from the original.
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NotCopiedAttribute : Attribute { }

    public class Object
    {
        private static int lastId;
        [NotCopied] private int m_id = ++lastId;
        [NotCopied] internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && m_destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj)) Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }
        /// <summary>
        /// The body is empty, so this has no effect in this stub; Unity moves the object into a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() => m_destroyed = true;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (var go in Engine.objects.ToArray())
            {
                if (go.m_destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go.components)
                    if (!c.m_destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original)
        {
            var t = Root(original);
            return t == null ? CloneAsset(original) : Clone(original, null, true, t.position, t.rotation);
        }
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            var t = Root(original);
            if (t == null) return CloneAsset(original);
            return Clone(original, parent, worldPositionStays, t.position, t.rotation);
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var t = Root(original);
            return t == null ? CloneAsset(original) : Clone(original, parent, true, position, rotation);
        }

        private static Transform Root(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return original is GameObject g ? g.transform : original is Component c ? c.transform : null;
        }

        // A lone asset (material, mesh, texture, scriptable object) is copied field by field.
        private static Object CloneAsset(Object original)
        {
            var copy = (Object)Copier.New(original.GetType());
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            new Copier(map).CopyFields(original, copy);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // The whole hierarchy is built first so that references inside it can be remapped to the copies.
        private static Object Clone(Object original, Transform parent, bool world, Vector3 pos, Quaternion rot)
        {
            var source = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            var root = Build(source, map, pairs);
            var copier = new Copier(map);
            foreach (var (from, to) in pairs) copier.CopyFields(from, to);
            root.name = source.name + "(Clone)";
            var rt = root.transform;
            if (parent != null) rt.SetParentQuiet(parent);
            // Without world placement the copied local values stand, as in the engine (a RectTransform keeps its anchoring).
            if (world) { rt.position = pos; rt.rotation = rot; }
            if (parent != null) rt.OnTransformParentChanged();
            Engine.RefreshTree(root);
            return (Object)map[original];
        }

        private static GameObject Build(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name, source.transform.GetType(), source.activeSelf) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add((source.transform, copy.transform));
            foreach (var c in source.components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = (Component)Copier.New(c.GetType());
                copy.Attach(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var child in source.transform.children)
            {
                if (child.m_destroyed) continue;
                Build(child.gameObject, map, pairs).transform.SetParentQuiet(copy.transform);
            }
            return copy;
        }
    }

    // Copies fields the way the engine's serializer does: Objects in the copied hierarchy are remapped, others are kept,
    // arrays, collections and [Serializable] class instances are copied deeply, delegates are dropped.
    internal sealed class Copier
    {
        /// <summary>
        /// Fields lists every instance field up the base chain, private ones included, and skips
        /// only [NotCopied] and [NonSerialized]. Unity's serializer copies only public fields and
        /// [SerializeField] private ones, so a private field here reaches the clone even where
        /// Unity would leave it at its initializer.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private readonly Dictionary<object, object> map;
        public Copier(Dictionary<object, object> map) { this.map = map; }

        public static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        private static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!fi.IsDefined(typeof(NotCopiedAttribute)) && !fi.IsDefined(typeof(NonSerializedAttribute))) list.Add(fi);
                return fieldCache[t] = list.ToArray();
            }
        }

        public void CopyFields(object from, object to)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from)));
        }

        public object Copy(object v)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Delegate || v is Coroutine) return null;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal || v is Type || v is MemberInfo || v is Assembly) return v;
            if (t.IsValueType)
            {
                if (Flat(t)) return v;
                var boxed = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, boxed);
                return boxed;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                if (Flat(t.GetElementType())) Array.Copy(a, na, a.Length);
                else for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i)), i);
                return na;
            }
            // Dictionaries, and generic collections with a parameterless constructor and an Add
            // method, are rebuilt with copied contents. Unity's serializer copies only arrays and
            // List<T>, so a dictionary or set in a Unity clone comes from the new object's own
            // initializers instead.
            if (t.Assembly == typeof(object).Assembly || t.Namespace != null && t.Namespace.StartsWith("System"))
            {
                if (v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
                {
                    var nd = (IDictionary)Fresh(t, v);
                    map[v] = nd;
                    foreach (DictionaryEntry e in d) nd[Copy(e.Key)] = Copy(e.Value);
                    return nd;
                }
                var add = v is IEnumerable && t.IsGenericType && t.GetConstructor(Type.EmptyTypes) != null ? t.GetMethod("Add", new[] { t.GetGenericArguments()[0] }) : null;
                if (add != null)
                {
                    var nl = Fresh(t, v);
                    map[v] = nl;
                    var args = new object[1];
                    foreach (var e in (IEnumerable)v)
                    {
                        if (e is Delegate) continue;
                        args[0] = Copy(e);
                        add.Invoke(nl, args);
                    }
                    return nl;
                }
                return v;
            }
            // Like the engine's serializer, only [Serializable] classes (and the engine's own) are copied; anything else,
            // such as a logger or a config entry, stays shared with the original.
            if (!t.IsSerializable && t.Assembly != typeof(Object).Assembly) return v;
            var n = RuntimeHelpers.GetUninitializedObject(t);
            map[v] = n;
            CopyFields(v, n);
            return n;
        }

        // An empty collection of the same type, keeping a dictionary's or set's comparer.
        private static object Fresh(Type t, object like)
        {
            var cmp = t.GetProperty("Comparer");
            var ctor = cmp != null ? t.GetConstructor(new[] { cmp.PropertyType }) : null;
            return ctor != null ? ctor.Invoke(new[] { cmp.GetValue(like) }) : Activator.CreateInstance(t);
        }

        private static readonly Dictionary<Type, bool> flat = new Dictionary<Type, bool>();
        // A value type made only of primitives and other such value types can be copied as it is.
        private static bool Flat(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            lock (flat)
            {
                if (flat.TryGetValue(t, out var f)) return f;
                flat[t] = true;
                f = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(fi => Flat(fi.FieldType));
                return flat[t] = f;
            }
        }
    }
}
