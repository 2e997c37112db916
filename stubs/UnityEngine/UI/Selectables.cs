// Stand-in for UnityEngine.UI Selectable, Navigation, Button, Toggle and Slider (Unity UI): state kept, events fire;
// a pointer click (OnPointerClick) acts only on an active, enabled, interactable control, as in Unity.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        [field: SerializeField] public Mode mode { get; set; }
        [field: SerializeField] public Selectable selectOnUp { get; set; }
        [field: SerializeField] public Selectable selectOnDown { get; set; }
        [field: SerializeField] public Selectable selectOnLeft { get; set; }
        [field: SerializeField] public Selectable selectOnRight { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        [field: SerializeField] public Graphic targetGraphic { get; set; }

        public Image image
        {
            get => (targetGraphic ? targetGraphic : GetComponent<Graphic>()) as Image;
            set => targetGraphic = value;
        }

        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Every enabled CanvasGroup up to the root is checked. Unity stops the walk at a group
            // with ignoreParentGroups, which this stub's CanvasGroup lacks.
            for (Transform t = transform; t; t = t.parent)
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.interactable) return false;
            return true;
        }

        protected bool CanBeClicked => isActiveAndEnabled && IsInteractable();

        public virtual void Select()
        {
            EventSystem system = EventSystem.current;
            if (system) system.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // The event data is ignored here; Unity's Button acts only on a left-button click.
            if (CanBeClicked) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [NonSerialized] public ToggleEvent onValueChanged = new();
        [SerializeField] bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (CanBeClicked) isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        public SliderEvent onValueChanged { get; set; } = new();
        [field: SerializeField] public float minValue { get; set; }
        [field: SerializeField] public float maxValue { get; set; } = 1f;
        [SerializeField] float m_Value;

        public float value
        {
            get => m_Value;
            set
            {
                // There is no wholeNumbers rounding here, unlike Unity's Slider.
                float clamped = Mathf.Clamp(value, minValue, maxValue);
                if (clamped == m_Value) return;
                m_Value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        public void SetValueWithoutNotify(float input) => m_Value = Mathf.Clamp(input, minValue, maxValue);
    }
}
