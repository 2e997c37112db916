using PurrNet;
using UnityEngine;

namespace Player
{
	/// <summary>
	/// An authored elevator or turntable that animates between two poses over its child colliders.
	///
	/// The motion is cyclic and driven from the network tick rather than <c>Time</c>, so every client that holds the
	/// platform transform computes the same pose and a late joiner lands on the correct pose without a sync var.
	/// Position and rotation are driven together in a single pass.
	/// </summary>
	[RequireComponent(typeof(Rigidbody))]
	public sealed class MovingPlatform : MonoBehaviour
	{
		[SerializeField] Vector3 localOffset = new(0f, 0f, 4f);
		[SerializeField, Min(0.1f)] float period = 4f;
		[SerializeField] Vector3 degreesPerSecond;
		[Tooltip("How much the deck holds on to whatever is standing on it. 0 slides like wet ice, 1 is rubber matting. "
		         + "This is the knob for how cargo behaves on a moving platform.")]
		[SerializeField, Range(0f, 1f), Header("Cargo grip")] float grip = 0.55f;
		[Tooltip("Grip while the deck is turning, as a fraction of the above. Rotation throws cargo off far more "
		         + "readily than sliding does, so it is worth being able to tune separately.")]
		[SerializeField, Range(0f, 2f)] float spinGripScale = 1f;
		[Tooltip("Overrides the generated material entirely. Set this when a deck needs a hand-authored one; leave it "
		         + "empty and the sliders above drive a material made at load.")]
		[SerializeField] PhysicsMaterial gripMaterialOverride;

		Vector3 origin;
		Quaternion originRotation;
		Rigidbody body;
		bool warnedMissingBody;
		PhysicsMaterial generatedGrip;

		void Awake()
		{
			origin = transform.localPosition;
			originRotation = transform.localRotation;
			body = GetComponent<Rigidbody>();
			if (!body) return;
			body.isKinematic = true;
			body.useGravity = false;
			body.interpolation = RigidbodyInterpolation.Interpolate;
			ApplyGrip();
		}

		void OnDestroy()
		{
			if (generatedGrip) PurrNet.UnityProxy.Destroy(generatedGrip);
		}

		void OnValidate()
		{
			if (Application.isPlaying) ApplyGrip();
		}

		/// <summary>The pair friction Unity itself resolves a contact against, so the generated grip is verifiable.</summary>
		public static float ResolveFriction(float deck, float cargo, PhysicsMaterialCombine combine)
		{
			return combine switch
			{
				PhysicsMaterialCombine.Maximum => Mathf.Max(deck, cargo),
				PhysicsMaterialCombine.Minimum => Mathf.Min(deck, cargo),
				PhysicsMaterialCombine.Multiply => deck * cargo,
				_ => (deck + cargo) * 0.5f
			};
		}

		/// <summary>
		/// Grip the deck exerts on a cargo collider, as the two coefficients Unity takes. While the deck spins, the
		/// grip is scaled by the spin factor.
		/// </summary>
		public static void ResolveGrip(float grip, float spinScale, bool spinning, out float dynamicFriction, out float staticFriction)
		{
			var resolved = Mathf.Clamp01(grip) * (spinning ? Mathf.Max(0f, spinScale) : 1f);
			dynamicFriction = Mathf.Clamp(resolved, 0f, 2f);
			staticFriction = Mathf.Clamp(resolved * 1.2f, 0f, 2f);
		}

		/// <summary>
		/// Applies the grip to every collider under this platform: either the override material or a single
		/// generated one, rewritten in place.
		/// </summary>
		void ApplyGrip()
		{
			var colliders = GetComponentsInChildren<Collider>(true);
			if (colliders.Length == 0) return;
			PhysicsMaterial material;
			if (gripMaterialOverride) material = gripMaterialOverride;
			else
			{
				if (!generatedGrip)
				{
					generatedGrip = new PhysicsMaterial(name + " Deck Grip") { hideFlags = HideFlags.DontSave };
				}
				ResolveGrip(grip, spinGripScale, degreesPerSecond != Vector3.zero, out var dynamicFriction, out var staticFriction);
				generatedGrip.dynamicFriction = dynamicFriction;
				generatedGrip.staticFriction = staticFriction;
				generatedGrip.frictionCombine = PhysicsMaterialCombine.Maximum;
				material = generatedGrip;
			}
			foreach (var collider in colliders)
			{
				if (collider) collider.sharedMaterial = material;
			}
		}

		static double NetworkSeconds()
		{
			var manager = NetworkManager.main;
			var ticks = manager ? manager.tickModule : null;
			return ticks == null ? Time.timeAsDouble : ticks.syncedPreciseTick * ticks.tickDeltaDouble;
		}

		/// <summary>Pure, so tests can check the wave end-to-end and the period boundary without a scene.</summary>
		public static Vector3 EvaluatePosition(Vector3 origin, Vector3 offset, float period, double seconds)
		{
			if (period <= 0f) return origin;
			var blend = (Mathf.Sin((float)(seconds * System.Math.PI * 2d / period)) + 1f) * 0.5f;
			return Vector3.Lerp(origin, origin + offset, blend);
		}

		public static Quaternion EvaluateRotation(Quaternion origin, Vector3 degreesPerSecond, double seconds)
		{
			return origin * Quaternion.Euler(degreesPerSecond * (float)seconds);
		}

		/// <summary>
		/// Wakes a sleeping dynamic body that is touching the deck, so cargo that fell asleep before the platform
		/// moved still reacts to it. A body already awake costs nothing.
		/// </summary>
		void OnCollisionStay(Collision collision)
		{
			var other = collision.rigidbody;
			if (other && !other.isKinematic && other.IsSleeping()) other.WakeUp();
		}

		/// <summary>
		/// Same transform a <see cref="Transform.SetParent(Transform)"/> would perform, spelled out because a unit
		/// test has no spawned parent to resolve against.
		/// </summary>
		public static void ToWorld(Transform parent, Vector3 localPosition, Quaternion localRotation,
			out Vector3 worldPosition, out Quaternion worldRotation)
		{
			worldPosition = parent ? parent.TransformPoint(localPosition) : localPosition;
			worldRotation = parent ? parent.rotation * localRotation : localRotation;
		}

		void FixedUpdate()
		{
			var seconds = NetworkSeconds();
			var local = EvaluatePosition(origin, localOffset, period, seconds);
			var localRotation = EvaluateRotation(originRotation, degreesPerSecond, seconds);
			ToWorld(transform.parent, local, localRotation, out var world, out var rotation);
			if (body)
			{
				body.MovePosition(world);
				body.MoveRotation(rotation);
			}
			else
			{
				// Without a rigidbody the collider still moves but cargo will never react to it, so say so once.
				if (!warnedMissingBody)
				{
					warnedMissingBody = true;
					Debug.LogError(name + " has no Rigidbody, so it cannot carry anything it moves under.", this);
				}
				transform.SetLocalPositionAndRotation(local, localRotation);
			}
		}
	}
}
