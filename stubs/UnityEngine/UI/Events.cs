// Stand-in for UnityEngine.Events (UnityEvent, UnityAction): a real list of runtime listeners, invoked in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// These are runtime listeners only. Unity's Invoke also calls persistent listeners set in
        /// the Inspector, which have no place here.
        /// </summary>
        readonly List<Delegate> listeners = new();

        protected void AddCall(Delegate call) { if (call != null) listeners.Add(call); }
        protected void RemoveCall(Delegate call) => listeners.RemoveAll(d => d.Equals(call));
        protected Delegate[] Calls() => listeners.ToArray();
        public void RemoveAllListeners() => listeners.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() { foreach (UnityAction call in Calls()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Calls()) call(arg0); }
    }
}
