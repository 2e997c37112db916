// Stand-in for UnityEngine.UI Graphic, Image and Outline (Unity UI): colours, fill and raycast flags kept; no rendering.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        // As with Unity's RequireComponent, a plain Transform is turned into a RectTransform.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        [SerializeField] float m_FillAmount = 1f;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    public class Outline : MonoBehaviour { }
}
