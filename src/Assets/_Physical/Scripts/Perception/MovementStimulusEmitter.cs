using UnityEngine;

namespace Perception
{
	/// <summary>
	/// Emits a low-grade stimulus while its body moves fast enough to be
	/// heard — a pounding run, a body thrown across the room. Walking stays
	/// below the threshold; only going fast announces itself.
	/// </summary>
	[RequireComponent(typeof(PerceptionStimulus))]
	public sealed class MovementStimulusEmitter : MonoBehaviour
	{
		[Tooltip("Speed below which movement is silent — walking softly should not carry.")]
		[SerializeField, Min(0f)]
		private float minimumSpeed = 2.5f;

		[SerializeField, Min(0.01f)]
		private float loudSpeed = 6f;

		[SerializeField, Min(0f)]
		private float maximumLoudness = 8f;

		[Tooltip("Seconds between samples. Movement is continuous; the stimulus should not be.")]
		[SerializeField, Min(0.05f)]
		private float sampleInterval = 0.4f;

		[SerializeField]
		private PerceptionStimulus stimulus;

		private Vector3 previousPosition;
		private float nextSampleAt;

		private void Awake()
		{
			if (!stimulus)
				stimulus = GetComponent<PerceptionStimulus>();
			// Seeding the position keeps the first sample from measuring travel from the world
			// origin.
			previousPosition = transform.position;
		}

		private void Update()
		{
			if (Time.time < nextSampleAt)
				return;

			// Measures from the previous sample's actual time, so a late frame is not read as
			// extra speed. The floor guards against dividing by zero. Example: 3 m over 0.5 s is 6
			// m/s.
			var interval = Mathf.Max(0.0001f, Time.time - (nextSampleAt - sampleInterval));
			var speed = Vector3.Distance(transform.position, previousPosition) / interval;
			previousPosition = transform.position;
			nextSampleAt = Time.time + sampleInterval;

			var strength = CollisionStimulusEmitter.ImpactStrength(speed, minimumSpeed, loudSpeed);
			if (strength <= 0f)
				return;

			stimulus?.Emit(0f, maximumLoudness * strength);
		}
	}
}
