// Stand-in for UnityEngine.Bounds, Rect, LayerMask and Space (Unity core): axis-aligned boxes, rectangles, layer masks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Bounds : IEquatable<Bounds>
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Intersects(Bounds o)
        {
            Vector3 lo = min, hi = max, olo = o.min, ohi = o.max;
            return lo.x <= ohi.x && hi.x >= olo.x && lo.y <= ohi.y && hi.y >= olo.y && lo.z <= ohi.z && hi.z >= olo.z;
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return new(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
        }

        public bool Equals(Bounds o) => center.Equals(o.center) && extents.Equals(o.extents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(center, extents);
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public bool Equals(Rect o) => x.Equals(o.x) && y.Equals(o.y) && width.Equals(o.width) && height.Equals(o.height);
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }

    public struct LayerMask
    {
        // Unity's built-in layers, then the project's user layers from 8 up.
        static readonly Dictionary<string, int> layers = new()
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
            ["Carried"] = 8,
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int mask) => new() { value = mask };

        /// <summary>
        /// Names come from the fixed table above, so any other name gives -1 here; Unity reads
        /// layer names from the project's tag and layer settings.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName != null && layers.TryGetValue(layerName, out int l) ? l : -1;
    }

    public enum Space { World = 0, Self = 1 }
}
