// Stand-in for UnityEngine.RectTransform, Canvas and CanvasGroup (Unity UI module): layout values kept and
// related as Unity relates them (offsets, size along anchors); no rendering.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [field: SerializeField] public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        [field: SerializeField] public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchoredPosition { get; set; }
        [field: SerializeField] public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Mul(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Mul(d, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = parent is RectTransform p ? p.Size : Vector2.zero;
            Vector2 d = sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else d.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            sizeDelta = d;
        }

        Vector2 Size
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.Size : Vector2.zero;
                return Mul(parentSize, anchorMax - anchorMin) + sizeDelta;
            }
        }

        static Vector2 Mul(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    }

    /// <summary>
    /// This is an empty Behaviour. Unlike Unity's Canvas, it has no render mode or sorting and does
    /// not size its RectTransform to the screen.
    /// </summary>
    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
    }
}
