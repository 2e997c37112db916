using UnityEngine;

namespace Perception
{
	/// <summary>
	/// A single thing that can happen that another being may notice.
	///
	/// This asset is the vocabulary both sides share; it carries no
	/// parameters, because an instance of a stimulus supplies them.
	/// </summary>
	[CreateAssetMenu(menuName = "Project S/Perception/Event Type")]
	public sealed class PerceptionEventType : ScriptableObject
	{
	}
}
