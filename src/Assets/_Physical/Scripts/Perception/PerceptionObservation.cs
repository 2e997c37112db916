/*
 * Holds one observation as an immutable value whose fields are set once in the constructor and
 * only read afterwards.
 */
using UnityEngine;

namespace Perception
{
	/// <summary>
	/// What one observer took from one stimulus in one step.
	/// </summary>
	public readonly struct PerceptionObservation
	{
		/// <summary>
		/// Callers that omit the sense get Sight.
		/// </summary>
		public PerceptionObservation(
			PerceptionEventType type,
			GameObject source,
			Vector3 position,
			float distance,
			float severity,
			PerceptionSense sense = PerceptionSense.Sight)
		{
			Type = type;
			Source = source;
			Position = position;
			Distance = distance;
			// Severity is clamped, so 1.4 is stored as 1 and -0.2 as 0.
			Severity = Mathf.Clamp01(severity);
			Sense = sense;
		}

		public PerceptionEventType Type { get; }
		public GameObject Source { get; }
		public Vector3 Position { get; }
		public float Distance { get; }
		public float Severity { get; }
		public PerceptionSense Sense { get; }
	}
}
