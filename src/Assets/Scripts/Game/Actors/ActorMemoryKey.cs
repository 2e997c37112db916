using UnityEngine;

namespace Actors
{
    /// An open memory key. Game code defines one per thing worth remembering.
    [CreateAssetMenu(menuName = "Project S/Actors/Memory Key")]
    public sealed class ActorMemoryKey : ScriptableObject
    {
    }
}
