// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject: the component model whose
// messages (Awake, OnEnable, Start, Update, ...) the stand-in player loop (Engine) calls, as Unity would.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject gameObjectField;
        internal bool awoken, started, onEnableCalled;
        internal virtual bool enabledForMessages => true;

        public GameObject gameObject => gameObjectField;
        public override string name { get => gameObjectField?.name; set => gameObjectField.name = value; }
        public Transform transform => gameObjectField.transform;
        public string tag { get => gameObjectField.tag; set => gameObjectField.tag = value; }
        public bool CompareTag(string tag) => gameObjectField.CompareTag(tag);

        public T GetComponent<T>() => gameObjectField.GetComponent<T>();
        public Component GetComponent(Type type) => gameObjectField.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObjectField.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObjectField.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObjectField.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObjectField.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectField.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObjectField.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectField.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObjectField.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObjectField.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObjectField.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObjectField.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledField = true;
        internal override bool enabledForMessages => enabledField;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => enabledField && gameObjectField != null && gameObjectField.activeInHierarchy && !destroyed;
    }

    public partial class MonoBehaviour : Behaviour
    {
        CancellationTokenSource destroySource;

        public CancellationToken destroyCancellationToken => (destroySource ??= new CancellationTokenSource()).Token;

        internal void CancelDestroyToken() => destroySource?.Cancel();
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Engine.New(type);
            ApplySerializedDefaults(instance);
            Engine.SendMessage(instance, "Awake");
            Engine.SendMessage(instance, "OnEnable");
            return instance;
        }
    }
}
