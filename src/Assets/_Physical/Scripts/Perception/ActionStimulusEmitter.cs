using UnityEngine;

namespace Perception
{
	/// <summary>
	/// Emits one stimulus when an action occurs: left-clicking with a loaded
	/// gun, a melee swing landing, a ranged item firing a round. Call
	/// <see cref="Emit()"/> from whatever performs the action.
	/// </summary>
	[RequireComponent(typeof(PerceptionStimulus))]
	public sealed class ActionStimulusEmitter : MonoBehaviour
	{
		[SerializeField, Range(0f, 1f)]
		private float severity = 0.5f;

		[SerializeField, Min(0f)]
		private float loudness = 10f;

		[SerializeField]
		private PerceptionStimulus stimulus;

		private void Awake()
		{
			if (!stimulus)
				stimulus = GetComponent<PerceptionStimulus>();
		}

		public void Emit()
		{
			stimulus?.Emit(severity, loudness);
		}

		public void Emit(float scale)
		{
			stimulus?.Emit(severity * Mathf.Clamp01(scale), loudness * Mathf.Clamp01(scale));
		}
	}
}
