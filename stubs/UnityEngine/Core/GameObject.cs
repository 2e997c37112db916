// Stand-in for UnityEngine.GameObject: components, activation along the hierarchy, layer, tag and scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal int sceneHandle;
        Transform transformField;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components)
            : this(name, components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), true)
        {
            using (Engine.Batch())
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, bool withTransform)
        {
            this.name = name;
            transformField = (Transform)Engine.New(transformType);
            transformField.gameObjectField = this;
            components.Add(transformField);
            Engine.Register(this);
        }

        public Transform transform => transformField;
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for any other
        /// value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transformField.parent == null || transformField.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(sceneHandle);
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            using (Engine.Batch()) return AddComponentInternal(type);
        }

        internal Component AddComponentInternal(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transformField)) return transformField;
                var replacement = (Transform)Engine.New(type);
                replacement.gameObjectField = this;
                replacement.TakeHierarchyFrom(transformField);
                components[components.IndexOf(transformField)] = replacement;
                transformField.destroyed = true;
                transformField = replacement;
                return replacement;
            }
            // Only RequireComponent is consulted, so a second component whose class is marked
            // DisallowMultipleComponent is added here, where Unity refuses it.
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (required.m_Type0 != null && GetComponent(required.m_Type0) == null) AddComponentInternal(required.m_Type0);
            var component = (Component)Engine.New(type);
            ApplySerializedDefaults(component);
            component.gameObjectField = this;
            components.Add(component);
            Engine.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transformField; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (Transform t = transformField; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (Transform child in transformField.children.ToArray())
                foreach (GameObject g in child.gameObject.Descendants(includeInactive))
                    yield return g;
        }
    }
}
