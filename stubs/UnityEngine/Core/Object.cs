// Stand-in for UnityEngine.Object: Unity's null rules (a destroyed object equals null and tests false),
// Instantiate (clones a whole hierarchy, pointing references inside it at the clones), Destroy and the Find* queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        static int nextInstanceId;
        readonly int instanceId = ++nextInstanceId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        /// <summary>
        /// Only stored in this class, whereas Unity uses these flags to hide objects and to leave
        /// them out when saving or unloading.
        /// </summary>
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => instanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, position, rotation);

        public static T FindFirstObjectByType<T>() where T : Object => Engine.Find(typeof(T), false).OfType<T>().FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored by both overloads here; Unity sorts the result by instance ID
        /// when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Find(typeof(T), false).OfType<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Engine.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).OfType<T>().ToArray();

        static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            // An ICloneable original is handed to its own Clone here; Unity's Instantiate does not
            // use that interface and copies serialized data as for any other object.
            if (original is ICloneable cloneable) return (T)cloneable.Clone();
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Engine.New(original.GetType());
                CopySerializedFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone;
            using (Engine.Batch())
            {
                clone = CloneHierarchy(source, map);
                foreach (var pair in map)
                    if (pair.Key is Component c) CopySerializedFields(c, pair.Value, map);
                clone.name = source.name + "(Clone)";
                Transform t = clone.transform;
                if (parent != null) t.SetParent(parent, false);
                if (position.HasValue) t.position = position.Value;
                if (rotation.HasValue) t.rotation = rotation.Value;
            }
            return (T)map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType(), true) { layer = source.layer, tag = source.tag };
            clone.activeSelfField = source.activeSelfField;
            map[source] = clone;
            Transform st = source.transform;
            foreach (Component c in source.components)
            {
                Component copy = c is Transform ? clone.transform : clone.AddComponentInternal(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
                map[c] = copy;
            }
            clone.transform.CopyLocalFrom(st);
            foreach (Transform child in st.children.ToArray())
                CloneHierarchy(child.gameObject, map).transform.SetParent(clone.transform, false);
            return clone;
        }

        const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Transform) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(FieldFlags))
                    if (typeof(Transform).IsAssignableFrom(t) || !f.IsNotSerialized && !f.IsLiteral && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                        && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        yield return f;
        }

        /// <summary>Unity's serializer never leaves a serialized field null: "" for a string, an empty array or list, and a new
        /// instance of a [Serializable] class or UnityEvent (filled the same way); references to objects stay null.</summary>
        internal static void ApplySerializedDefaults(object target, int depth = 0)
        {
            if (depth > 7) return;
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (f.GetValue(target) != null) continue;
                Type type = f.FieldType;
                if (type == typeof(string)) f.SetValue(target, "");
                else if (type.IsArray) f.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(target, Activator.CreateInstance(type));
                else if (type.IsClass && !type.IsAbstract && type.IsSerializable && !typeof(Object).IsAssignableFrom(type) && type.Namespace?.StartsWith("System") != true)
                {
                    object value = Engine.New(type);
                    ApplySerializedDefaults(value, depth + 1);
                    f.SetValue(target, value);
                }
            }
        }

        static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || !type.IsSerializable) return value;
            object clone = type.IsValueType ? value : Engine.New(type);
            foreach (FieldInfo f in SerializedFields(type)) f.SetValue(clone, CopyValue(f.GetValue(value), map));
            return clone;
        }
    }
}
