// Stand-in for PurrNet's SyncVar<T> and SyncArray<T> (PurrNet networking library): values that raise their change
// events when they change. Carrying them to other processes comes with the UDP transport.
using System;
using System.Collections.Generic;
using PurrNet.Packing;
using UnityEngine;

namespace PurrNet
{
    [Serializable]
    public class SyncVar<T> : NetworkModule
    {
        [SerializeField] T _value;
        [SerializeField] float _sendIntervalInSeconds;
        [SerializeField] bool _ownerAuth;

        public SyncVar(T initialValue = default, float sendIntervalInSeconds = 0, bool ownerAuth = false)
        {
            _value = initialValue;
            _sendIntervalInSeconds = sendIntervalInSeconds;
            _ownerAuth = ownerAuth;
        }

        public event Action<T> onChanged;
        public bool ownerAuth => _ownerAuth;
        public float sendIntervalInSeconds => _sendIntervalInSeconds;

        public T value
        {
            get => _value;
            set
            {
                if (parent && parent.isSpawned && !parent.isServer && !(_ownerAuth && parent.isOwner))
                {
                    Debug.LogError($"Only the {(_ownerAuth ? "owner" : "server")} can change {parent.GetType().Name}.{name}.");
                    return;
                }
                if (PurrEquality<T>.Equals(_value, value)) return;
                _value = value;
                onChanged?.Invoke(value);
            }
        }

        public void __SyncVar_1_CodeGen_Initialize(string fieldName) => name = fieldName;
        public override string ToString() => _value?.ToString() ?? "null";
    }

    public enum SyncArrayOperation { Set, Resized }

    public readonly struct SyncArrayChange<T>
    {
        public readonly SyncArrayOperation operation;
        public readonly T value;
        public readonly int index;
        public SyncArrayChange(SyncArrayOperation operation, T value, int index) { this.operation = operation; this.value = value; this.index = index; }
    }

    [Serializable]
    public class SyncArray<T> : NetworkModule
    {
        [SerializeField] T[] _array;
        [SerializeField] bool _ownerAuth;

        public SyncArray(int length = 0, bool ownerAuth = false)
        {
            _array = new T[length];
            _ownerAuth = ownerAuth;
        }

        public event Action<SyncArrayChange<T>> onChanged;

        public int Length
        {
            get => _array.Length;
            set
            {
                if (value == _array.Length) return;
                Array.Resize(ref _array, value);
                onChanged?.Invoke(new SyncArrayChange<T>(SyncArrayOperation.Resized, default, value));
            }
        }

        public T this[int index]
        {
            get => _array[index];
            set
            {
                if (EqualityComparer<T>.Default.Equals(_array[index], value)) return;
                _array[index] = value;
                onChanged?.Invoke(new SyncArrayChange<T>(SyncArrayOperation.Set, value, index));
            }
        }
    }
}
