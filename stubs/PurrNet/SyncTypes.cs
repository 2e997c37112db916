// Stand-in for PurrNet's SyncVar<T> and SyncArray<T> (PurrNet networking library): values that raise their change
// events when they change. The server's changes go to its remote clients; on a client, a write to an owner-authorised
// one of an identity it owns is kept and sent to the server, and any other write is ignored with a warning.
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
        public override bool ownerAuth => _ownerAuth;
        public float sendIntervalInSeconds => _sendIntervalInSeconds;

        public T value
        {
            get => _value;
            set
            {
                if (PurrEquality<T>.Equals(_value, value) || !CanWrite()) return;
                _value = value;
                onChanged?.Invoke(value);
                Changed();
            }
        }

        public void __SyncVar_1_CodeGen_Initialize(string fieldName) => name = fieldName;
        public override string ToString() => _value?.ToString() ?? "null";

        internal override void WriteValue(BitPacker packer) => Packer<T>.Write(packer, _value);

        internal override void ReadValue(BitPacker packer)
        {
            T received = default;
            Packer<T>.Read(packer, ref received);
            if (PurrEquality<T>.Equals(_value, received)) return;
            _value = received;
            onChanged?.Invoke(received);
        }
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
        public override bool ownerAuth => _ownerAuth;

        public int Length
        {
            get => _array.Length;
            set
            {
                if (value == _array.Length || !CanWrite()) return;
                Resize(value);
                Changed();
            }
        }

        public T this[int index]
        {
            get => _array[index];
            set
            {
                if (EqualityComparer<T>.Default.Equals(_array[index], value) || !CanWrite()) return;
                Set(index, value);
                Changed();
            }
        }

        void Resize(int length)
        {
            Array.Resize(ref _array, length);
            onChanged?.Invoke(new SyncArrayChange<T>(SyncArrayOperation.Resized, default, length));
        }

        void Set(int index, T value)
        {
            _array[index] = value;
            onChanged?.Invoke(new SyncArrayChange<T>(SyncArrayOperation.Set, value, index));
        }

        internal override void WriteValue(BitPacker packer)
        {
            Packer<int>.Write(packer, _array.Length);
            foreach (T item in _array) Packer<T>.Write(packer, item);
        }

        internal override void ReadValue(BitPacker packer)
        {
            int length = PackCollections.Read<int>(packer);
            if (length != _array.Length) Resize(length);
            for (int i = 0; i < length; i++)
            {
                T item = PackCollections.Read<T>(packer);
                if (!EqualityComparer<T>.Default.Equals(_array[i], item)) Set(i, item);
            }
        }
    }
}
