/*
 * Holds the items an actor carries and, on the server, spawns them as networked objects when the
 * actor dies. Contents reads as empty while the actor lives unless exposeWhileAlive is set. The
 * server subscribes to the health component's Died event and also drops at once if the actor is
 * already dead on spawn. Each dropped item is instantiated near the actor and spawned through the
 * network manager.
 */
using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;
using Random = UnityEngine.Random;

namespace Actors
{
    /// Everything an actor carried, dropped as discoverable items on death.
    [Preserve]
    public sealed class ActorInventory : NetworkBehaviour
    {
        [Serializable]
        public struct Entry
        {
            [Tooltip("Prefab rather than a definition, because dropping means spawning one.")]
            public Physical.PhysicalItem prefab;
            [Min(1)] public int count;
        }

        [SerializeField]
        private List<Entry> contents = new List<Entry>();

        [Tooltip("Whether other systems may read the contents before death. Off keeps it a surprise; the shared layer does not care either way.")]
        [SerializeField]
        private bool exposeWhileAlive;

        [Tooltip("Radius the dropped items scatter over, so a stack does not spawn inside itself.")]
        [SerializeField, Min(0f)]
        private float scatterRadius = 0.35f;

        [SerializeField, Min(0f)]
        private float dropHeight = 0.4f;

        [SerializeField]
        private Physical.NetworkHealth health;

        /// <summary>
        /// Set on the first drop attempt, so the Died event and the dead-on-spawn check together
        /// still drop at most once.
        /// </summary>
        private bool dropped;

        public IReadOnlyList<Entry> Contents
            => exposeWhileAlive || (health && health.IsDead) ? contents : Array.Empty<Entry>();

        public bool HasDropped => dropped;

        private void Awake()
        {
            if (!health) health = GetComponent<Physical.NetworkHealth>();
        }

        protected override void OnSpawned()
        {
            if (!isServer || !health) return;
            // Only the server subscribes, because clients must never spawn network objects.
            health.Died += ServerDropAll;
            if (health.IsDead) ServerDropAll();
        }

        protected override void OnDespawned()
        {
            if (health) health.Died -= ServerDropAll;
        }

        /// Server only. Items are real network objects, so anyone may then
        /// pick them up; nothing here decides who is allowed to.
        public void ServerDropAll()
        {
            if (!isServer || dropped) return;
            dropped = true;
            // dropped is already true here, so if there is no network manager the contents stay
            // listed but are never dropped.
            if (contents == null || !NetworkManager.main) return;

            foreach (var entry in contents)
            {
                if (!entry.prefab) continue;
                // A count below 1 still drops one item.
                for (int i = 0; i < Mathf.Max(1, entry.count); i++)
                {
                    // Each copy lands at a random point on a disc around the actor, raised by
                    // dropHeight. With the defaults it lands within 0.35 m horizontally and 0.4 m
                    // up, with a random rotation.
                    var offset = Random.insideUnitCircle * scatterRadius;
                    var position = transform.position + new Vector3(offset.x, dropHeight, offset.y);
                    var item = Instantiate(entry.prefab, position, Random.rotation);
                    NetworkManager.main.Spawn(item.gameObject);
                }
            }
            // Emptied so the dead actor no longer lists items that now exist in the world.
            contents.Clear();
        }
    }
}
