using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Perception
{
	/// <summary>
	/// A visible placeholder reaction for the perception harness.
	///
	/// This exists only so an observation can be seen in a scene. It moves
	/// nothing and decides nothing: observing is left to the sensor.
	/// </summary>
	[Preserve]
	public sealed class PerceptionDebugReaction : NetworkBehaviour
	{
		[SerializeField]
		private PerceptionSensor sensor;

		[SerializeField]
		private Transform visual;

		[SerializeField]
		private SyncVar<ushort> pulseSequence = new SyncVar<ushort>(0, 0f, false);

		private ushort seenSequence;
		private Vector3 restScale;
		private float pulse;

		private void Awake()
		{
			restScale = visual ? visual.localScale : Vector3.one;
		}

		protected override void OnSpawned()
		{
			if (isServer && sensor)
				sensor.Observed += OnObserved;
		}

		protected override void OnDespawned()
		{
			if (sensor)
				sensor.Observed -= OnObserved;
		}

		private void OnObserved(PerceptionObservation observation)
		{
			unchecked { pulseSequence.value++; }
		}

		private void Update()
		{
			if (seenSequence != pulseSequence.value)
			{
				seenSequence = pulseSequence.value;
				pulse = 1f;
			}

			if (!visual)
				return;

			pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 2.5f);
			visual.localScale = restScale * (1f + Mathf.Sin(pulse * Mathf.PI) * 0.12f);
		}
	}
}
