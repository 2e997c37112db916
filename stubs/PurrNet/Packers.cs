// Stand-in for PurrNet.Packing's packer registry (PurrNet networking library): per-type writers and readers, delta
// packers, collection packers, PurrEquality and the attributes of generated serializers. Packers of the built-in
// types are registered first, then every [RegisterPackers] method is called, as PurrNet does at start-up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Scripting;

namespace PurrNet.Packing
{
    public delegate void WriteFunc<in T>(BitPacker packer, T value);
    public delegate void ReadFunc<T>(BitPacker packer, ref T value);
    public delegate bool DeltaWriteFunc<in T>(BitPacker packer, T oldValue, T newValue);
    public delegate void DeltaReadFunc<T>(BitPacker packer, T oldValue, ref T value);

    public interface IPurrEquatable<T> { }
    public interface IPackedAuto { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RegisterPackersAttribute : PreserveAttribute
    {
        public RegisterPackersAttribute(int priority = 0) { this.priority = priority; }
        public int priority { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class GeneratedByIL : Attribute { }

    public static class Packer<T>
    {
        static WriteFunc<T> writer;
        static ReadFunc<T> reader;
        static Packer() => PackerRegistry.Ensure();

        public static void RegisterWriter(WriteFunc<T> write) => writer = write;
        public static void RegisterReader(ReadFunc<T> read) => reader = read;

        public static void Write(BitPacker packer, T value)
        {
            if (writer != null) writer(packer, value);
            else PackerRegistry.WriteFallback(packer, value);
        }

        public static void Read(BitPacker packer, ref T value)
        {
            if (reader != null) reader(packer, ref value);
            else value = PackerRegistry.ReadFallback<T>(packer);
        }
    }

    public static class DeltaPacker<T>
    {
        static DeltaWriteFunc<T> writer;
        static DeltaReadFunc<T> reader;
        static DeltaPacker() => PackerRegistry.Ensure();

        public static void RegisterWriter(DeltaWriteFunc<T> write) => writer = write;
        public static void RegisterReader(DeltaReadFunc<T> read) => reader = read;

        public static bool Write(BitPacker packer, T oldValue, T newValue)
        {
            if (writer != null) return writer(packer, oldValue, newValue);
            bool changed = !PurrEquality<T>.Equals(oldValue, newValue);
            Packer<bool>.Write(packer, changed);
            if (changed) Packer<T>.Write(packer, newValue);
            return changed;
        }

        public static void Read(BitPacker packer, T oldValue, ref T value)
        {
            if (reader != null) { reader(packer, oldValue, ref value); return; }
            bool changed = false;
            Packer<bool>.Read(packer, ref changed);
            if (changed) Packer<T>.Read(packer, ref value);
            else value = oldValue;
        }
    }

    public static class NativeDeltaPacker<T>
    {
        static DeltaWriteFunc<T> writer;
        static DeltaReadFunc<T> reader;
        static NativeDeltaPacker() => PackerRegistry.Ensure();

        public static void RegisterWriter(DeltaWriteFunc<T> write) => writer = write;
        public static void RegisterReader(DeltaReadFunc<T> read) => reader = read;
        public static bool Write(BitPacker packer, T oldValue, T newValue) => writer != null ? writer(packer, oldValue, newValue) : DeltaPacker<T>.Write(packer, oldValue, newValue);

        public static void Read(BitPacker packer, T oldValue, ref T value)
        {
            if (reader != null) reader(packer, oldValue, ref value);
            else DeltaPacker<T>.Read(packer, oldValue, ref value);
        }
    }

    public static class PackCollections
    {
        public static void RegisterList<T>() => Register<List<T>>((p, v) => WriteMany(p, v), p => ReadMany<T>(p));
        public static void RegisterHashSet<T>() => Register<HashSet<T>>((p, v) => WriteMany(p, v), p => ReadMany<T>(p) is { } list ? new HashSet<T>(list) : null);
        public static void RegisterQueue<T>() => Register<Queue<T>>((p, v) => WriteMany(p, v), p => ReadMany<T>(p) is { } list ? new Queue<T>(list) : null);

        public static void RegisterNullable<T>() where T : struct => Register<T?>((p, v) =>
        {
            Packer<bool>.Write(p, v.HasValue);
            if (v.HasValue) Packer<T>.Write(p, v.Value);
        }, p =>
        {
            if (!Read<bool>(p)) return null;
            return Read<T>(p);
        });

        public static void RegisterDictionary<TKey, TValue>() => Register<Dictionary<TKey, TValue>>((p, v) =>
        {
            WriteMany(p, v?.Keys);
            if (v != null) foreach (TValue value in v.Values) Packer<TValue>.Write(p, value);
        }, p =>
        {
            List<TKey> keys = ReadMany<TKey>(p);
            if (keys == null) return null;
            var dictionary = new Dictionary<TKey, TValue>(keys.Count);
            foreach (TKey key in keys) dictionary[key] = Read<TValue>(p);
            return dictionary;
        });

        internal static void Register<T>(WriteFunc<T> write, Func<BitPacker, T> read)
        {
            Packer<T>.RegisterWriter(write);
            Packer<T>.RegisterReader((BitPacker p, ref T v) => v = read(p));
        }

        internal static T Read<T>(BitPacker packer)
        {
            T value = default;
            Packer<T>.Read(packer, ref value);
            return value;
        }

        static void WriteMany<T>(BitPacker packer, IReadOnlyCollection<T> items)
        {
            Packer<bool>.Write(packer, items != null);
            if (items == null) return;
            Packer<int>.Write(packer, items.Count);
            foreach (T item in items) Packer<T>.Write(packer, item);
        }

        static List<T> ReadMany<T>(BitPacker packer)
        {
            if (!Read<bool>(packer)) return null;
            int count = Read<int>(packer);
            var list = new List<T>(count);
            for (int i = 0; i < count; i++) list.Add(Read<T>(packer));
            return list;
        }
    }

    public static class PurrEquality<T>
    {
        static Func<T, T, bool> comparer;
        internal static void Use(Func<T, T, bool> equals) => comparer = equals;

        public static bool Equals(T a, T b)
        {
            if (comparer != null) return comparer(a, b);
            if (a is IEnumerable x && b is IEnumerable y && a is not string && a is not UnityEngine.Object)
                return x.Cast<object>().SequenceEqual(y.Cast<object>());
            return EqualityComparer<T>.Default.Equals(a, b);
        }
    }

    public static class PurrEquality
    {
        public static void Override<D>()
        {
            MethodInfo purrEquals = typeof(D).GetMethod("PurrEquals", new[] { typeof(D) });
            FieldInfo[] fields = typeof(D).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (purrEquals != null) PurrEquality<D>.Use((a, b) => a == null ? b == null : (bool)purrEquals.Invoke(a, new object[] { b }));
            else PurrEquality<D>.Use((a, b) => a == null || b == null ? a == null && b == null : fields.All(f => Equals(f.GetValue(a), f.GetValue(b))));
        }
    }

    public static class PurrCopy
    {
        internal static readonly HashSet<Type> overridden = new HashSet<Type>();
        public static void Override<D>() => overridden.Add(typeof(D));
    }

    static class PackerRegistry
    {
        static bool registered;
        static readonly Dictionary<int, WeakReference<UnityEngine.Object>> objects = new Dictionary<int, WeakReference<UnityEngine.Object>>();

        internal static void Ensure()
        {
            if (registered) return;
            registered = true;
            RegisterBuiltIns();
            string self = typeof(PackerRegistry).Assembly.GetName().Name;
            var generated = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == self))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RegisterPackersAttribute>()))
                .Where(p => p.attribute != null && p.method.GetParameters().Length == 0 && !p.method.ContainsGenericParameters)
                .OrderBy(p => p.attribute.priority).ToList();
            foreach (var p in generated) p.method.Invoke(null, null);
        }

        static void RegisterBuiltIns()
        {
            PackCollections.Register<bool>((p, v) => p.WriteBits(v ? 1UL : 0UL, 1), p => p.ReadBits(1) != 0);
            PackCollections.Register<byte>((p, v) => p.WriteBits(v, 8), p => (byte)p.ReadBits(8));
            PackCollections.Register<sbyte>((p, v) => p.WriteBits((byte)v, 8), p => (sbyte)(byte)p.ReadBits(8));
            PackCollections.Register<ushort>((p, v) => p.WriteBits(v, 16), p => (ushort)p.ReadBits(16));
            PackCollections.Register<int>((p, v) => p.WriteBits((uint)v, 32), p => (int)(uint)p.ReadBits(32));
            PackCollections.Register<uint>((p, v) => p.WriteBits(v, 32), p => (uint)p.ReadBits(32));
            PackCollections.Register<ulong>((p, v) => p.WriteBits(v, 64), p => p.ReadBits(64));
            PackCollections.Register<float>((p, v) => p.WriteBits(BitConverter.SingleToUInt32Bits(v), 32), p => BitConverter.UInt32BitsToSingle((uint)p.ReadBits(32)));
            PackCollections.Register<double>((p, v) => p.WriteBits(BitConverter.DoubleToUInt64Bits(v), 64), p => BitConverter.UInt64BitsToDouble(p.ReadBits(64)));
            PackCollections.Register<string>((p, v) =>
            {
                p.WriteBits(v != null ? 1UL : 0UL, 1);
                if (v == null) return;
                byte[] bytes = Encoding.UTF8.GetBytes(v);
                p.WriteBits((uint)bytes.Length, 32);
                p.WriteBytes(bytes);
            }, p => p.ReadBits(1) == 0 ? null : Encoding.UTF8.GetString(p.ReadBytes((int)(uint)p.ReadBits(32))));
            PackCollections.Register<Vector3>((p, v) => { Packer<float>.Write(p, v.x); Packer<float>.Write(p, v.y); Packer<float>.Write(p, v.z); },
                p => new Vector3(PackCollections.Read<float>(p), PackCollections.Read<float>(p), PackCollections.Read<float>(p)));
            PackCollections.Register<Quaternion>((p, v) => { Packer<float>.Write(p, v.x); Packer<float>.Write(p, v.y); Packer<float>.Write(p, v.z); Packer<float>.Write(p, v.w); },
                p => new Quaternion(PackCollections.Read<float>(p), PackCollections.Read<float>(p), PackCollections.Read<float>(p), PackCollections.Read<float>(p)));
            PackCollections.Register<PlayerID>((p, v) => { p.WriteBits(v.id, 64); p.WriteBits(v.isBot ? 1UL : 0UL, 1); }, p => new PlayerID(p.ReadBits(64), p.ReadBits(1) != 0));
            PackCollections.RegisterNullable<PlayerID>();
            PackCollections.Register<Color>((p, v) => { Packer<float>.Write(p, v.r); Packer<float>.Write(p, v.g); Packer<float>.Write(p, v.b); Packer<float>.Write(p, v.a); },
                p => new Color(PackCollections.Read<float>(p), PackCollections.Read<float>(p), PackCollections.Read<float>(p), PackCollections.Read<float>(p)));
            PackCollections.Register<byte[]>((p, v) =>
            {
                p.WriteBits(v != null ? 1UL : 0UL, 1);
                if (v == null) return;
                p.WriteBits((uint)v.Length, 32);
                p.WriteBytes(v);
            }, p => p.ReadBits(1) == 0 ? null : p.ReadBytes((int)(uint)p.ReadBits(32)));
        }

        // Types without a registered packer: enums by value, network identities by their object id, other engine
        // objects by reference within this process, IPackedAuto structs field by field.
        internal static void WriteFallback<T>(BitPacker packer, T value)
        {
            Type type = typeof(T);
            if (type.IsEnum) packer.WriteBits((ulong)Convert.ToInt64(value), 64);
            else if (typeof(NetworkIdentity).IsAssignableFrom(type)) packer.WriteBits(value is NetworkIdentity identity && identity ? identity.objectId : 0, 64);
            else if (typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                var obj = value as UnityEngine.Object;
                int key = obj ? obj.GetInstanceID() : 0;
                if (key != 0) objects[key] = new WeakReference<UnityEngine.Object>(obj);
                packer.WriteBits((uint)key, 32);
            }
            else if (typeof(IPackedAuto).IsAssignableFrom(type))
                foreach (FieldInfo f in AutoFields(type)) Generic(nameof(Packer<T>.Write), f.FieldType).Invoke(null, new[] { packer, f.GetValue(value) });
            else throw new NotSupportedException($"No packer is registered for {type}.");
        }

        internal static T ReadFallback<T>(BitPacker packer)
        {
            Type type = typeof(T);
            if (type.IsEnum) return (T)Enum.ToObject(type, (long)packer.ReadBits(64));
            if (typeof(NetworkIdentity).IsAssignableFrom(type))
                return NetworkManager.main && NetworkManager.main.FindSpawned(packer.ReadBits(64)) is T identity ? identity : default;
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                int key = (int)(uint)packer.ReadBits(32);
                return objects.TryGetValue(key, out var weak) && weak.TryGetTarget(out var obj) && obj ? (T)(object)obj : default;
            }
            if (!typeof(IPackedAuto).IsAssignableFrom(type)) throw new NotSupportedException($"No packer is registered for {type}.");
            object boxed = type.IsValueType ? default(T) : Activator.CreateInstance(type, true);
            foreach (FieldInfo f in AutoFields(type))
            {
                var args = new object[] { packer, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null };
                Generic(nameof(Packer<T>.Read), f.FieldType).Invoke(null, args);
                f.SetValue(boxed, args[1]);
            }
            return (T)boxed;
        }

        static IEnumerable<FieldInfo> AutoFields(Type type) => type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken);
        static MethodInfo Generic(string name, Type type) => typeof(Packer<>).MakeGenericType(type).GetMethod(name);
    }
}
