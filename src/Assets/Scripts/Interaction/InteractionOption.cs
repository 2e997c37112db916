/*
 * Captures a NetworkInteraction's prompt, mode, channel and priority when the option is built,
 * together with where the target was hit, and orders options for selection through CompareTo. A
 * missing or destroyed target yields fallback values that push the option to the end of priority
 * ordering.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Interaction
{
    /// <summary>One visible interaction choice. Higher priority wins, then the nearer
    /// hit; remaining ties are resolved by object identity.</summary>
    public readonly struct InteractionOption : System.IComparable<InteractionOption>
    {
        private readonly NetworkInteraction target;
        private readonly string prompt;
        private readonly InteractionMode mode;
        private readonly InteractionChannel channel;
        private readonly int priority;
        private readonly float distance;
        private readonly Vector3 hitPoint;
        private readonly ushort subTargetId;
        private readonly Vector3 localHitPoint;
        private readonly int instanceId;
        public InteractionOption(NetworkInteraction target, float distance = 0f, Vector3 hitPoint = default,
            ushort subTargetId = 0, Vector3 localHitPoint = default)
        {
            this.target = target;
            // Unity's bool conversion treats a destroyed target as false, so every snapshot field
            // falls back to its default instead of reading the target.
            prompt = target ? target.Prompt : string.Empty;
            mode = target ? target.Mode : InteractionMode.Instant;
            channel = target ? target.Channel : InteractionChannel.Secondary;
            // A targetless option gets int.MinValue, so it sorts after any option whose priority
            // is higher.
            priority = target ? target.Priority : int.MinValue;
            this.distance = distance;
            this.hitPoint = hitPoint;
            this.subTargetId = subTargetId;
            this.localHitPoint = localHitPoint;
            // int.MaxValue makes a targetless option lose the final identity tie-break.
            instanceId = target ? target.GetInstanceID() : int.MaxValue;
        }
        public NetworkInteraction Target => target;
        public string Prompt => prompt;
        public InteractionMode Mode => mode;
        public InteractionChannel Channel => channel;
        public int Priority => priority;
        public float Distance => distance;
        public Vector3 HitPoint => hitPoint;
        public ushort SubTargetId => subTargetId;
        public Vector3 LocalHitPoint => localHitPoint;
        private int InstanceId => instanceId;
        public int CompareTo(InteractionOption other)
        {
            // The operands are swapped to sort descending: this priority 5 against other 2 gives
            // 2.CompareTo(5) = -1, so this option comes first.
            var byPriority = other.Priority.CompareTo(Priority);
            if (byPriority != 0) return byPriority;
            // Distance is not swapped, so nearer hits sort first; identical distances fall through
            // to instance id for a stable order.
            var byDistance = Distance.CompareTo(other.Distance);
            return byDistance == 0 ? InstanceId.CompareTo(other.InstanceId) : byDistance;
        }
    }
}
