using Physical;
using UnityEngine;

namespace Perception
{
	/// <summary>
	/// Makes a being noisy when it is hurt.
	///
	/// Three things are emitted, deliberately different:
	///
	/// - being hurt: a cry, proportional to how much it hurt, so a graze is not
	///   a scream;
	/// - a limb going: the loudest thing that ever happens to a person, and
	///   it is not proportional to the damage, because a blade that barely
	///   scratches can still take a hand off;
	/// - dying.
	/// </summary>
	[RequireComponent(typeof(PerceptionStimulus))]
	public sealed class PainStimulusEmitter : MonoBehaviour
	{
		[Header("Being hurt")]
		[Tooltip("Damage below which nothing is heard. A scratch is not a scream.")]
		[SerializeField, Min(0f)]
		private float minimumDamage = 4f;

		[Tooltip("Damage at which a cry is at full strength.")]
		[SerializeField, Min(0.01f)]
		private float agonisingDamage = 40f;

		[SerializeField, Min(0f)]
		private float hurtLoudness = 16f;

		[SerializeField, Range(0f, 1f)]
		private float hurtSeverity = 0.7f;

		[Header("Losing a limb")]
		[Tooltip(
			"Losing a limb is the loudest thing that happens to a person, and " +
			"is never proportional to the damage that did it — a blade that " +
			"barely scratches can still take a hand off.")]
		[SerializeField, Min(0f)]
		private float severedLoudness = 26f;

		[SerializeField, Range(0f, 1f)]
		private float severedSeverity = 1f;

		[Header("Dying")]
		[SerializeField, Min(0f)]
		private float deathLoudness = 22f;

		[SerializeField, Range(0f, 1f)]
		private float deathSeverity = 0.9f;

		[SerializeField]
		private PerceptionStimulus stimulus;

		[SerializeField]
		private NetworkHealth health;

		[SerializeField]
		private NetworkDismemberment dismemberment;

		private void Awake()
		{
			if (!stimulus)
				stimulus = GetComponent<PerceptionStimulus>();
			if (!health)
				health = GetComponent<NetworkHealth>();
			if (!dismemberment)
				dismemberment = GetComponent<NetworkDismemberment>();
		}

		private void OnEnable()
		{
			if (health)
			{
				health.Damaged += OnDamaged;
				health.Died += OnDied;
			}

			if (dismemberment)
				dismemberment.PartSevered += OnPartSevered;
		}

		private void OnDisable()
		{
			if (health)
			{
				health.Damaged -= OnDamaged;
				health.Died -= OnDied;
			}

			if (dismemberment)
				dismemberment.PartSevered -= OnPartSevered;
		}

		public static float PainStrength(float damage, float minimum, float agonising)
		{
			if (damage < minimum)
				return 0f;
			var range = Mathf.Max(0.01f, agonising - minimum);
			return Mathf.Clamp01((damage - minimum) / range);
		}

		private void OnDamaged(float amount, DamageHit hit)
		{
			var strength = PainStrength(amount, minimumDamage, agonisingDamage);
			if (strength <= 0f)
				return;

			stimulus?.Emit(hurtSeverity * strength, hurtLoudness * strength);
		}

		private void OnPartSevered(DismembermentRegion region, DismembermentCause cause)
		{
			stimulus?.Emit(severedSeverity, severedLoudness);
		}

		private void OnDied()
		{
			stimulus?.Emit(deathSeverity, deathLoudness);
		}
	}
}
