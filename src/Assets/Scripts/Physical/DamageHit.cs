using PurrNet.Packing;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// One damaging event. Sent as an argument to the damage RPC, so it has to
    /// serialise. The region rides along rather than being re-derived on the far side, which would
    /// need Physics to find the collider again.
    /// </summary>
    public readonly struct DamageHit : IPurrEquatable<DamageHit>
    {
        public DamageHit(float amount, Vector3 point, Vector3 direction, DismembermentRegion region)
        {
            Amount = amount;
            Point = point;
            Direction = direction;
            Region = region;
        }

        public float Amount { get; }
        public Vector3 Point { get; }
        public Vector3 Direction { get; }
        public DismembermentRegion Region { get; }

        public bool PurrEquals(DamageHit other)
        {
            return other.Amount == Amount && other.Point == Point && other.Direction == Direction &&
                   other.Region == Region;
        }
    }
}
