using UnityEngine;

namespace Perception
{
	/// <summary>
	/// Blocks sound while a wall separates a stimulus from a listener.
	/// A door that is <see cref="SetOpen">open</see> blocks little, so an
	/// open door passes sound almost as well as no door at all.
	/// </summary>
	public sealed class AcousticOccluder : MonoBehaviour
	{
		[Tooltip("Loudness subtracted when sound crosses this, in the same units as a stimulus's loudness.")]
		[SerializeField, Min(0f)]
		private float penalty = 10f;

		[Tooltip("Penalty used while open. Doors muffle far less when they are not shut; leave the open penalty low and the closed one high.")]
		[SerializeField, Min(0f)]
		private float openPenalty;

		[SerializeField]
		private bool isOpen;

		public float Penalty => isOpen ? openPenalty : penalty;
		public bool IsOpen
		{
			get => isOpen;
			set => isOpen = value;
		}

		public void SetOpen(bool value)
		{
			isOpen = value;
		}
	}
}
