// Stand-in for Mosaic Feather's dependency location: bound instances in buckets (a default one and one per scene).
using System;
using System.Collections.Generic;
using Mosaic.Feather.Runtime.Accesses;
using Mosaic.Feather.Runtime.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mosaic.Feather.Runtime.DependencyLocation
{
    public static class FeatherDL
    {
        // A binding made by a component lies in the bucket of the scene that component is in now (so one moved by
        // DontDestroyOnLoad lies in the default bucket); any other binding keeps the bucket it was bound to.
        private sealed class Binding
        {
            public object Instance, Bucket;
            public Component Owner;
            public object CurrentBucket => Owner is { } owner ? BucketOf(owner) : Bucket;
        }

        private static readonly HashSet<object> buckets = new() { FeatherSettings.DefaultBucketIdentifier };
        private static readonly List<Binding> bindings = new();

        public static void CreateBucket(Scene scene) => buckets.Add(scene);

        public static void DisposeBucket(Scene scene)
        {
            bindings.RemoveAll(b => Equals(b.CurrentBucket, scene));
            buckets.Remove(scene);
        }

        public static ResolveAccess<T> Resolve<T>() => new(Find(typeof(T), FeatherSettings.DefaultBucketIdentifier) is T found ? found : default);

        public static UnbindAccess<T> Unbind<T>() => new();

        internal static object BucketOf(object target) =>
            target is Component component && component && buckets.Contains(component.gameObject.scene)
                ? component.gameObject.scene
                : FeatherSettings.DefaultBucketIdentifier;

        internal static bool IsBoundBy(Component owner) => bindings.Exists(b => ReferenceEquals(b.Owner, owner));

        internal static void Bind(object instance, Component owner)
        {
            if (instance != null) bindings.Add(new Binding { Instance = instance, Owner = owner, Bucket = BucketOf(owner) });
        }

        internal static void Unbind(object bucket, Type type) =>
            bindings.RemoveAll(b => type.IsInstanceOfType(b.Instance) && Equals(b.CurrentBucket, bucket));

        // Searches the default bucket, then the preferred one, then every other bucket; destroyed objects are dropped.
        internal static object Find(Type type, object preferredBucket)
        {
            bindings.RemoveAll(b => b.Instance is UnityEngine.Object o && !o || b.Owner is { } owner && !owner);
            Binding found = bindings.Find(b => type.IsInstanceOfType(b.Instance) && Equals(b.CurrentBucket, FeatherSettings.DefaultBucketIdentifier))
                ?? bindings.Find(b => type.IsInstanceOfType(b.Instance) && Equals(b.CurrentBucket, preferredBucket))
                ?? bindings.Find(b => type.IsInstanceOfType(b.Instance));
            return found?.Instance;
        }
    }
}

namespace Mosaic.Feather.Runtime.Settings
{
    public static class FeatherSettings
    {
        public const string DefaultBucketIdentifier = "Default";
    }
}

namespace Mosaic.Feather.Runtime.Accesses
{
    public readonly struct ResolveAccess<T>
    {
        internal readonly T Value;
        internal ResolveAccess(T value) => Value = value;
    }

    public readonly struct UnbindAccess<T>
    {
        private readonly object bucket;
        private UnbindAccess(object bucket) => this.bucket = bucket;
        public UnbindAccess<T> FromBucket(object bucket) => new(bucket);
        public void Unbind() => DependencyLocation.FeatherDL.Unbind(bucket ?? Settings.FeatherSettings.DefaultBucketIdentifier, typeof(T));
    }
}

namespace Mosaic.Feather.Runtime
{
    public static class AccessExtensions
    {
        // The bound instance, or null when nothing alive is bound.
        public static T AnySafe<T>(this ResolveAccess<T> access) => access.Value;
    }
}
