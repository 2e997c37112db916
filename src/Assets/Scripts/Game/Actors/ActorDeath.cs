/*
 * Turns an actor's death into stillness and, on the server, a delayed removal. On spawn it
 * subscribes to the health component's Died event, and runs the death handling at once if the
 * actor is already dead. The handler stops the navigation agent and switches off the actor's
 * movement scripts. The server then sets a time that Update polls before despawning.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Scripting;

namespace Actors
{
    [RequireComponent(typeof(Physical.NetworkHealth))]
    [Preserve]
    public sealed class ActorDeath : NetworkBehaviour
    {
        [Tooltip("Seconds the corpse remains before despawning. Zero leaves it in the world.")]
        [SerializeField, Min(0f)]
        private float despawnSeconds = 20f;

        [SerializeField] private Physical.NetworkHealth health;
        [SerializeField] private NavMeshAgent agent;

        /// <summary>
        /// A negative value means no despawn is pending; it is set back to -1 before despawning so
        /// Update despawns only once.
        /// </summary>
        private float despawnAt = -1f;

        private void Awake()
        {
            if (!health) health = GetComponent<Physical.NetworkHealth>();
            if (!agent) agent = GetComponent<NavMeshAgent>();
        }

        protected override void OnSpawned()
        {
            health.Died += OnDied;
            if (health.IsDead) OnDied();
        }

        protected override void OnDespawned() => health.Died -= OnDied;

        private void OnDied()
        {
            // ResetPath is only valid on an enabled agent on the NavMesh, so the path is cleared
            // before the agent is disabled.
            if (agent && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
            if (agent) agent.enabled = false;

            // The components that give the actor tasks are turned off so they stop issuing new
            // ones after death.
            foreach (var component in GetComponents<MonoBehaviour>())
                if (component && component != this
                    && (component is BasicActor || component is Wanderer || component is ActorTaskDemo))
                    component.enabled = false;

            if (isServer && despawnSeconds > 0f) despawnAt = Time.time + despawnSeconds;
        }

        private void Update()
        {
            if (!isServer || despawnAt < 0f || Time.time < despawnAt) return;
            despawnAt = -1f;
            if (isSpawned) Despawn();
        }
    }
}
