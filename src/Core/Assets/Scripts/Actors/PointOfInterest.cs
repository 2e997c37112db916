/*
 * Tracks places actors can claim, on the server. A static registry of spawned instances feeds the
 * nearest and type-filtered lookups, while each instance keeps per-actor reservations and
 * occupants behind slot assignment. An actor reserves first and receives a slot index, may then
 * occupy, and releases both at once. Every change copies the two counts into synced vars, so
 * observers learn availability without per-actor data. Despawning unregisters the instance,
 * cancels the tasks of reserving actors and zeroes the counts.
 */
using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Actors
{
    /// <summary>
    /// A place an actor can want. Tables, chairs, a bed, a TV.
    /// </summary>
    [PreserveAttribute]
    public sealed class PointOfInterest : NetworkBehaviour
    {
        [SerializeField] private PointOfInterestType type;
        [SerializeField] private PointOfInterestPose pose;

        /// <summary>
        /// Each slot is one seat. A null or empty array means capacity 1, with the object's own
        /// transform used as the pose.
        /// </summary>
        [SerializeField] private Transform[] slots;

        /// <summary>
        /// This is filled only in OnSpawned on the server, so the static lookups find nothing
        /// elsewhere.
        /// </summary>
        private static readonly List<PointOfInterest> all = new();

        [SerializeField] private SyncVar<int> reservationCount = new();
        [SerializeField] private SyncVar<int> occupancyCount = new();

        // Server-authoritative, deliberately not synced per actor: observers only need to know
        // whether something is free or used (SyncVar above).
        private readonly Dictionary<BasicActor, int> reservations = new();
        private readonly HashSet<BasicActor> occupants = new();

        public PointOfInterestType Type => type;
        public PointOfInterestPose Pose => pose;
        /// <summary>
        /// For example, 3 slots give 3, and a null or zero-length array gives 1.
        /// </summary>
        public int Capacity => slots is { Length: > 0 } ? slots.Length : 1;
        public int ReservationCount => reservationCount.value;
        public int OccupancyCount => occupancyCount.value;
        /// <summary>
        /// Availability counts reservations rather than occupants, so an actor still walking over
        /// already takes a place.
        /// </summary>
        public bool IsAvailable => ReservationCount < Capacity;

        protected override void OnSpawned()
        {
            // The Contains check keeps a second spawn from registering the instance twice.
            if (isServer && !all.Contains(this)) all.Add(this);
        }

        protected override void OnDespawned()
        {
            all.Remove(this);

            // Don't silently leave an actor running toward something that no longer exists.
            foreach (BasicActor actor in new List<BasicActor>(reservations.Keys))
            {
                // The loop walks a copy of the keys, so it stays valid even if cancelling a task
                // leads back into Release.
                actor?.ServerCancelTask();
            }

            reservations.Clear();
            occupants.Clear();
            UpdateCounts();
        }

        public bool TryReserve(BasicActor actor, out int slot)
        {
            slot = -1;
            if (!isServer || !actor) return false;
            // An actor that already holds a reservation gets its existing slot back, so repeated
            // calls never take a second slot.
            if (reservations.TryGetValue(actor, out slot)) return true;

            // With capacity 2 and slot 0 reserved, used becomes {true, false} and slot 1 is
            // chosen. With both slots taken the result is -1 and reserving fails.
            bool[] used = new bool[Capacity];
            foreach (int reserved in reservations.Values)
            {
                if (reserved >= 0 && reserved < used.Length) used[reserved] = true;
            }

            slot = FirstAvailableSlot(used);
            if (slot < 0) return false;

            reservations.Add(actor, slot);
            UpdateCounts();
            return true;
        }

        public bool TryOccupy(BasicActor actor)
        {
            // Occupying requires a reservation. Because occupants is a set, repeating the call
            // changes nothing.
            if (!isServer || !actor || !reservations.ContainsKey(actor)) return false;
            occupants.Add(actor);
            UpdateCounts();
            return true;
        }

        public bool TryGetPose(BasicActor actor, out Pose worldPose)
        {
            worldPose = default;
            // Reservations are written only on the server, so on other peers this returns false.
            if (!actor || !reservations.TryGetValue(actor, out int slot)) return false;

            // With no slots the stored slot is 0 and the object's own transform is used.
            Transform target = slots is { Length: > 0 } ? slots[slot] : transform;
            if (!target) return false;

            worldPose = new Pose(target.position, target.rotation);
            return true;
        }

        public void Release(BasicActor actor)
        {
            if (!isServer || !actor) return;
            // Releasing an actor that holds nothing just republishes unchanged counts.
            reservations.Remove(actor);
            occupants.Remove(actor);
            UpdateCounts();
        }

        /// <summary>Nearest available point of interest accepting the given type. Server only.</summary>
        public static PointOfInterest FindNearestAvailable(PointOfInterestType wanted, Vector3 position)
        {
            // Destroyed entries fail Unity's null check and are pruned before the scan.
            all.RemoveAll(poi => !poi);

            PointOfInterest best = null;
            float bestSqr = float.PositiveInfinity;

            foreach (PointOfInterest poi in all)
            {
                if (!poi || poi.type != wanted || !poi.IsAvailable) continue;

                float sqr = (poi.transform.position - position).sqrMagnitude;
                // Squared distance orders the points the same as true distance. The strict
                // comparison lets the earlier registry entry win a tie.
                if (sqr >= bestSqr) continue;

                best = poi;
                bestSqr = sqr;
            }

            return best;
        }

        /// <summary>
        /// Every available point of interest accepting any of the given types. Server only.
        /// <para>
        /// The caller owns the results list and reuses it between calls.
        /// </para>
        /// </summary>
        public static void GetAvailable(PointOfInterestType[] accepted, List<PointOfInterest> results)
        {
            results.Clear();
            all.RemoveAll(poi => !poi);

            foreach (PointOfInterest poi in all)
            {
                if (!poi || !poi.IsAvailable) continue;

                // A null accepted array yields no results. The break prevents a duplicate entry
                // when accepted lists a type twice.
                for (int i = 0; accepted != null && i < accepted.Length; i++)
                {
                    if (poi.type != accepted[i]) continue;
                    results.Add(poi);
                    break;
                }
            }
        }

        /// <summary>First slot index reported as not in use, or -1 if every slot is used.</summary>
        public static int FirstAvailableSlot(bool[] used)
        {
            if (used == null) return -1;

            for (int i = 0; i < used.Length; i++)
            {
                if (!used[i]) return i;
            }

            return -1;
        }

        private void UpdateCounts()
        {
            // Only the server writes the synced counts.
            if (!isServer) return;
            reservationCount.value = reservations.Count;
            occupancyCount.value = occupants.Count;
        }
    }
}
