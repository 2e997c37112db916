using UnityEngine;

namespace Perception
{
	/// <summary>
	/// What is declared rather than measured: an action stimulus states its own
	/// position, severity and loudness. Severity is clamped to 0–1 and loudness
	/// is never negative.
	/// </summary>
	public readonly struct StimulusEmission
	{
		/// <summary>
		/// Out-of-range input is corrected, not rejected. A severity of 1.5 is stored as 1, and a
		/// loudness of -2 as 0.
		/// </summary>
		public StimulusEmission(
			PerceptionEventType type,
			GameObject source,
			Vector3 position,
			float severity,
			float loudness)
		{
			Type = type;
			Source = source;
			Position = position;
			Severity = Mathf.Clamp01(severity);
			Loudness = Mathf.Max(0f, loudness);
		}

		public PerceptionEventType Type { get; }
		public GameObject Source { get; }
		public Vector3 Position { get; }
		public float Severity { get; }
		public float Loudness { get; }
	}
}
