/*
 * Gives a body-part object its dismemberment region and finds the NetworkHealth on it or a parent,
 * caching the result after the first lookup.
 */
using Physical;
using UnityEngine;

namespace Actors
{
    public sealed class ActorHitbox : MonoBehaviour
    {
        [SerializeField] private DismembermentRegion region = DismembermentRegion.Torso;
        [SerializeField] private NetworkHealth health;

        public DismembermentRegion Region => region;
        public NetworkHealth Health
        {
            get
            {
                if (!health) health = GetComponentInParent<NetworkHealth>();
                return health;
            }
        }
    }
}
