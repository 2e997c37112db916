using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
	/// <summary>
	/// Radial emote menu: fades in while the motor holds the wheel open, moves the selector along the aim direction
	/// and highlights the sector of the emote currently under it.
	/// </summary>
	public sealed class EmoteWheelView : MonoBehaviour
	{
		[SerializeField] PlayerMotor motor;
		[SerializeField] CanvasGroup group;
		[SerializeField] RectTransform selector;
		[SerializeField] Image[] sectors;
		[SerializeField] TMP_Text[] labels;
		[SerializeField] Color idleColor = new(0.18f, 0.16f, 0.14f, 0.92f);
		[SerializeField] Color selectedColor = new(0.88f, 0.56f, 0.24f, 1f);
		[SerializeField, Min(1f)] float selectorRadius = 82f;

		void Awake()
		{
			if (!motor) motor = GetComponentInParent<PlayerMotor>();
			if (group) group.alpha = 0f;
		}

		void Update()
		{
			var open = motor && motor.InputActive && motor.IsEmoteWheelOpen;
			if (group)
			{
				group.alpha = Mathf.MoveTowards(group.alpha, open ? 1f : 0f, Time.unscaledDeltaTime * 12f);
				group.blocksRaycasts = false;
				group.interactable = false;
			}
			if (!open) return;

			var direction = motor.EmoteWheelDirection;
			if (selector) selector.anchoredPosition = Vector2.ClampMagnitude(direction, 1f) * selectorRadius;

			var highlighted = motor.HighlightedEmote;
			for (var i = 0; i < sectors.Length; i++)
			{
				var selected = (byte)highlighted == (byte)(i + 1);
				if (sectors[i]) sectors[i].color = selected ? selectedColor : idleColor;
				if (i < labels.Length && labels[i])
				{
					labels[i].color = selected ? Color.white : new Color(0.94f, 0.88f, 0.75f);
				}
			}
		}
	}
}
