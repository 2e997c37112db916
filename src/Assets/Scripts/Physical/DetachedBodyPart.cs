using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    // A severed body part spawned as its own networked piece and seeded from the bodies it left.
    [Preserve]
    public sealed class DetachedBodyPart : NetworkBehaviour
    {
        [SerializeField] private SyncVar<byte> colorId = new(0);
        [SerializeField] private Rigidbody[] bodies;
        [SerializeField] private Collider[] colliders;
        [SerializeField] private Renderer[] renderers;
        [SerializeField] private DismembermentRegion[] bodyRegions;
        [SerializeField] private NetworkTransform rootTransform;

        private MaterialPropertyBlock colorBlock;
        private bool wasSimulating;
        private PhysicalItem item;

        [Header("Joint Solving")]
        [SerializeField, Range(6, 40)] private int solverIterations = 16;
        [SerializeField, Range(1, 20)] private int solverVelocityIterations = 8;
        [SerializeField, Min(1f)] private float maximumAngularVelocity = 20f;

        public Rigidbody[] Bodies => bodies;

        // Whether the piece can still be worked on: it has to be spawned and active in the scene.
        public bool IsAvailable => isSpawned && gameObject.activeInHierarchy;

        protected override void OnSpawned()
        {
            colorId.onChanged += ApplyColor;
            ApplyColor(colorId.value);

            if (!item)
                item = GetComponent<PhysicalItem>();
            if (!rootTransform)
                rootTransform = GetComponent<NetworkTransform>();
            wasSimulating = ShouldSimulate;
            SetPhysicsState(wasSimulating);

            if (item)
                item.StateChanged += ReassertPhysicsState;
        }

        protected override void OnDespawned()
        {
            colorId.onChanged -= ApplyColor;
            if (item)
                item.StateChanged -= ReassertPhysicsState;
        }

        // A detached piece can be carried again, so the simulated state must follow the item
        // rather than be set once at spawn.
        private void ReassertPhysicsState()
        {
            // A carried or placed item is pose-driven, so it stays kinematic.
            var simulate = ShouldSimulate;
            SetPhysicsState(simulate);

            if (simulate && !wasSimulating && rootTransform)
                rootTransform.ForceSync();
            wasSimulating = simulate;
        }

        bool ShouldSimulate => isServer && !IsKinematicallyDriven;
        bool IsKinematicallyDriven => item && item.IsPoseDriven;

        // Seeds this piece from the state its live body held at the breakage seam, so the half that
        // leaves the avatar continues from wherever that body was instead of snapping back to its last
        // synced pose.
        //
        // Copied index by index, so the two arrays must stay parallel to preserve that pairing.
        internal void ServerInitialize(IReadOnlyList<Rigidbody> sources, Vector3 impulse, Session.PlayerColorId sourceColor, DismembermentRegion alreadySevered)
        {
            colorId.value = (byte)sourceColor;

            var copied = Mathf.Min(sources?.Count ?? 0, bodies?.Length ?? 0);
            for (int i = 0; i < copied; i++)
            {
                var source = sources[i];
                var body = bodies[i];
                if (!source || !body)
                    continue;

                // A body the avatar severed before this piece was built must stay absent.
                if (bodyRegions != null && i < bodyRegions.Length && (alreadySevered & bodyRegions[i]) != DismembermentRegion.None)
                {
                    body.gameObject.SetActive(false);
                    continue;
                }

                body.transform.SetPositionAndRotation(source.position, source.rotation);
                body.linearVelocity = source.linearVelocity;
                body.angularVelocity = source.angularVelocity;
            }

            // Sent to the root only, after the whole pose is restored.
            if (copied > 0 && bodies[0])
                bodies[0].AddForce(impulse, ForceMode.VelocityChange);
        }

        void SetPhysicsState(bool simulate)
        {
            if (rootTransform && !rootTransform.enabled) rootTransform.enabled = true;

            if (bodies != null)
                foreach (var body in bodies)
                {
                    if (!body)
                        continue;

                    body.isKinematic = !simulate;
                    body.detectCollisions = true;
                    body.solverIterations = solverIterations;
                    body.solverVelocityIterations = solverVelocityIterations;
                    body.maxAngularVelocity = maximumAngularVelocity;
                }

            if (colliders != null)
                foreach (var col in colliders)
                {
                    if (!col)
                        continue;

                    col.enabled = true;
                }
        }

        void ApplyColor(byte value)
        {
            if (renderers == null)
                return;

            colorBlock ??= new MaterialPropertyBlock();
            var color = Player.PlayerColorPalette.GetColor((Session.PlayerColorId)Mathf.Clamp(value, 0, 5));
            foreach (var renderer in renderers)
            {
                if (!renderer)
                    continue;

                renderer.GetPropertyBlock(colorBlock);
                colorBlock.SetColor("_BaseColor", color);
                colorBlock.SetColor("_Color", color);
                renderer.SetPropertyBlock(colorBlock);
            }
        }
    }
}
