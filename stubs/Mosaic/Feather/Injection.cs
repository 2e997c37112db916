// Stand-in for Mosaic Feather's injection: IDependency, [Provide]/[Inject], this.Inject() and scene registration.
using System;
using System.Collections.Generic;
using System.Reflection;
using Mosaic.Feather.Runtime.Abstractions.Dependency;
using Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using Mosaic.Feather.Runtime.DependencyLocation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mosaic.Feather.Runtime.Abstractions.Dependency
{
    public interface IDependency { }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes
{
    public enum BucketMode { Undefined, LinkParent }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Attributes
{
    internal static class Placeholder { }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class InjectAttribute : Attribute
    {
        public BucketMode Mode { get; }
        public InjectAttribute(BucketMode mode = BucketMode.Undefined) => Mode = mode;
    }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProvideAttribute : Attribute
    {
        public BucketMode Mode { get; }
        public ProvideAttribute(BucketMode mode = BucketMode.Undefined) => Mode = mode;
    }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Extensions
{
    public static class ObjectExtensions
    {
        internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Fills every [Inject] field (base classes included) with the instance bound for its type, if any. Providers of
        // the target's scene that are not bound yet (its Awake may come first) are bound now.
        public static void Inject(this object target)
        {
            if (target is Component component && component) FeatherRuntime.BindProviders(component.gameObject.scene);
            object bucket = FeatherDL.BucketOf(target);
            for (Type type = target.GetType(); type != null; type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(Members))
                    if (field.IsDefined(typeof(InjectAttribute)) && FeatherDL.Find(field.FieldType, bucket) is { } value)
                        field.SetValue(target, value);
        }
    }
}

namespace Mosaic.Feather.Runtime
{
    public static class FeatherRuntime
    {
        // Feather's registration with the engine: when a scene has loaded (after its objects' Awake, before Start),
        // every IDependency component there (and in DontDestroyOnLoad) binds what its [Provide] methods return,
        // then gets its [Inject] fields.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => SceneManager.sceneLoaded += (scene, _) => OnSceneLoaded(scene);

        static void OnSceneLoaded(Scene scene)
        {
            foreach (MonoBehaviour dependency in BindProviders(scene))
                if (dependency) dependency.Inject();
        }

        internal static List<MonoBehaviour> BindProviders(Scene scene)
        {
            List<MonoBehaviour> dependencies = new();
            List<GameObject> roots = new(scene.GetRootGameObjects());
            if (SceneManager.dontDestroyHandle != 0 && SceneManager.dontDestroyHandle != scene.handle)
                roots.AddRange(new Scene(SceneManager.dontDestroyHandle).GetRootGameObjects());
            foreach (GameObject root in roots)
                foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour && behaviour is IDependency) dependencies.Add(behaviour);
            foreach (MonoBehaviour dependency in dependencies)
                if (!FeatherDL.IsBoundBy(dependency))
                    for (Type type = dependency.GetType(); type != null; type = type.BaseType)
                        foreach (MethodInfo method in type.GetMethods(ObjectExtensions.Members))
                            if (method.IsDefined(typeof(ProvideAttribute)) && method.GetParameters().Length == 0 && method.ReturnType != typeof(void))
                                FeatherDL.Bind(method.Invoke(dependency, null), dependency);
            return dependencies;
        }
    }
}
