using UnityEngine;

namespace Perception
{
	/// <summary>
	/// Emits a stimulus when its body hits something hard enough to matter —
	/// a dropped item, a thrown body, a door slammed against frame. Hits too
	/// weak to be heard are ignored, so resting contacts stay silent.
	/// </summary>
	[RequireComponent(typeof(PerceptionStimulus))]
	public sealed class CollisionStimulusEmitter : MonoBehaviour
	{
		[Tooltip("Impact impulse below which nothing is emitted, so resting contacts stay silent.")]
		[SerializeField, Min(0f)]
		private float minimumImpulse = 1.5f;

		[Tooltip("Impulse at which the noise is considered full strength.")]
		[SerializeField, Min(0.01f)]
		private float loudImpulse = 12f;

		[SerializeField, Min(0f)]
		private float maximumLoudness = 14f;

		[SerializeField, Range(0f, 1f)]
		private float maximumSeverity = 0.6f;

		[SerializeField]
		private PerceptionStimulus stimulus;

		private void Awake()
		{
			if (!stimulus)
				stimulus = GetComponent<PerceptionStimulus>();
		}

		public static float ImpactStrength(float impulse, float minimum, float loud)
		{
			if (impulse < minimum)
				return 0f;
			var range = Mathf.Max(0.01f, loud - minimum);
			return Mathf.Clamp01((impulse - minimum) / range);
		}

		private void OnCollisionEnter(Collision collision)
		{
			var strength = ImpactStrength(collision.impulse.magnitude, minimumImpulse, loudImpulse);
			if (strength <= 0f)
				return;

			stimulus?.Emit(maximumSeverity * strength, maximumLoudness * strength);
		}
	}
}
