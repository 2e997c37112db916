// Stand-in for UnityEngine.Renderer, MeshRenderer, Material, MaterialPropertyBlock, Camera, Animator, PrimitiveType,
// GameObject.CreatePrimitive and UnityEngine.Rendering.ShadowCastingMode: there is no renderer here, so these keep
// what is set on them and answer from it.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only On and ShadowsOnly exist here, with Unity's values; Unity's Off and TwoSided are
    /// absent.
    /// </summary>
    public enum ShadowCastingMode { On = 1, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    /// <summary>
    /// Only Cube exists here, with Unity's value, of Unity's primitive types.
    /// </summary>
    public enum PrimitiveType { Cube = 3 }

    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new();

        internal Material(string name) { this.name = name; colors["_Color"] = colors["_BaseColor"] = Color.white; }
        internal Material(Material source)
        {
            name = source.name;
            foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
        }

        public Color color { get => GetColor("_Color"); set => colors["_Color"] = colors["_BaseColor"] = value; }
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new();

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public abstract class Renderer : Component
    {
        [SerializeField] bool enabledField = true;
        readonly MaterialPropertyBlock block = new();
        bool ownsMaterial;

        public bool enabled { get => enabledField; set => enabledField = value; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public Material sharedMaterial { get; set; }

        // Like Unity: the first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!ownsMaterial && sharedMaterial) { sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; ownsMaterial = true; }
                return sharedMaterial;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => Copy(block, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => Copy(properties, block);

        static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            to.colors.Clear();
            foreach (var pair in from.colors) to.colors[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString(), typeof(MeshRenderer), typeof(BoxCollider));
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material("Default-Material");
            return go;
        }
    }

    public class Camera : Behaviour
    {
        // The enabled camera tagged MainCamera, else the first enabled one.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    // Unity itself gives null when no enabled camera carries the MainCamera tag.
                    first ??= c;
                }
                return first;
            }
        }
    }

    public class Animator : Behaviour
    {
        internal readonly Dictionary<int, string> states = new();

        /// <summary>
        /// This only records the state name for the layer, with a negative layer counted as 0. The
        /// duration and offset are ignored and no blend runs, unlike Unity.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
            => states[layer < 0 ? 0 : layer] = stateName;
    }
}
