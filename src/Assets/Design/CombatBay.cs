// The combat bay of the gameplay scene (../shared/SCENE.md): on the floor a few steps beyond the entrance, side by side
// across x, a handgun whose shots are heard, a machete and a bonesaw (both blades, which the bodies' parts accept),
// built as the items bay builds its items; a dummy body in front of the entrance, which cries out when hurt and whose
// dead stay down until they despawn; and the ragdoll trigger beside it. Also the ragdoll body that the dummy and the
// player share.
using System.Collections.Generic;
using System.Linq;
using Actors;
using Perception;
using Physical;
using UnityEngine;
using UnityEngine.AI;

namespace Design
{
    internal static class CombatBay
    {
        internal static void Build()
        {
            BuildList.Entrance("Combat", new Vector3(0f, 0.05f, -8f), -Vector3.forward);
            var gunshot = ScriptableObject.CreateInstance<PerceptionEventType>();
            gunshot.name = "Gunshot";
            var handgun = ItemsBay.Item("Handgun", new Vector3(-3f, 0.05f, -10f), new Vector3(0.08f, 0.1f, 0.3f), ItemsBay.Definition("Handgun", CarryMode.Light),
                typeof(FirearmInteraction), typeof(ActionStimulusEmitter));
            handgun.GetComponent<FirearmInteraction>().Set("limbSeverDamage", 45f);
            handgun.GetComponent<PerceptionStimulus>().Set("type", gunshot);
            ItemsBay.Item("Machete", new Vector3(-2f, 0.02f, -10f), new Vector3(0.06f, 0.04f, 0.6f), ItemsBay.Definition("Machete", CarryMode.Light, Blade),
                typeof(MeleeInteraction));
            ItemsBay.Item("Bonesaw", new Vector3(-1f, 0.06f, -10f), new Vector3(0.1f, 0.12f, 0.45f), ItemsBay.Definition("Bonesaw", CarryMode.Light, Blade),
                typeof(SeveringToolInteraction));

            var dummy = BuildList.Node("Dummy", null, typeof(Transform), typeof(NetworkHealth), typeof(ActorDeath), typeof(ActorInventory),
                typeof(NetworkRagdoll), typeof(RagdollHandle), typeof(NetworkDismemberment), typeof(NavMeshAgent));
            dummy.transform.position = new Vector3(0f, 0f, -11.5f);
            dummy.GetComponent<NetworkRagdoll>().Set("bodies", Body(dummy, dummy.transform));
            dummy.AddComponent<PurrNet.NetworkBones>();
            dummy.GetComponent<ActorInventory>().Set("contents", new List<ActorInventory.Entry> { new() { prefab = LootItemPrefab.Get(), count = 1 } });
            dummy.AddComponent<PerceptionStimulus>().Set("type", ScriptableObject.CreateInstance<PerceptionEventType>());
            dummy.AddComponent<PainStimulusEmitter>();

            BuildList.Prop("RagdollTrigger", null, new Vector3(2.5f, 1.5f, -10f), new Vector3(0.4f, 0.4f, 0.4f), typeof(RagdollTrigger));
        }

        /// <summary>A ragdoll's bones under <paramref name="root"/>, standing on its feet: head, torso, arms and legs, each a
        /// kinematic Rigidbody with a placeholder box and an ActorHitbox of its region; and on <paramref name="body"/> a
        /// DismembermentPart for each but the torso, the head fatal, that a blade cuts and that leaves a DetachedBodyPart.</summary>
        internal static Rigidbody[] Body(GameObject body, Transform root)
        {
            var bones = new[]
            {
                Bone("Torso", root, DismembermentRegion.Torso, new Vector3(0f, 1.15f, 0f), new Vector3(0.45f, 0.7f, 0.25f)),
                Bone("Head", root, DismembermentRegion.Head, new Vector3(0f, 1.65f, 0f), new Vector3(0.25f, 0.3f, 0.25f)),
                Bone("LeftArm", root, DismembermentRegion.LeftArm, new Vector3(-0.32f, 1.15f, 0f), new Vector3(0.15f, 0.7f, 0.15f)),
                Bone("RightArm", root, DismembermentRegion.RightArm, new Vector3(0.32f, 1.15f, 0f), new Vector3(0.15f, 0.7f, 0.15f)),
                Bone("LeftLeg", root, DismembermentRegion.LeftLeg, new Vector3(-0.12f, 0.4f, 0f), new Vector3(0.18f, 0.8f, 0.18f)),
                Bone("RightLeg", root, DismembermentRegion.RightLeg, new Vector3(0.12f, 0.4f, 0f), new Vector3(0.18f, 0.8f, 0.18f)),
            };
            ushort partId = 1;
            foreach (var bone in bones.Skip(1))
            {
                var region = bone.GetComponent<ActorHitbox>().Region;
                body.AddComponent<DismembermentPart>()
                    .Set("partId", partId++)
                    .Set("region", region)
                    .Set("fatal", region == DismembermentRegion.Head)
                    .Set("sourceBodies", new[] { bone })
                    .Set("sourceColliders", new Collider[] { bone.GetComponent<BoxCollider>() })
                    .Set("acceptedToolTags", new List<ItemTag> { Blade })
                    .Set("detachedPrefab", DetachedBodyPartPrefab.Get());
            }
            return bones;
        }

        private static Rigidbody Bone(string name, Transform root, DismembermentRegion region, Vector3 position, Vector3 size)
        {
            var bone = BuildList.Prop(name, root, root.TransformPoint(position), size, typeof(Rigidbody), typeof(ActorHitbox));
            bone.GetComponent<ActorHitbox>().Set("region", region);
            var rigidbody = bone.GetComponent<Rigidbody>();
            rigidbody.isKinematic = true;
            return rigidbody;
        }

        private static ItemTag blade;

        /// <summary>The tag of the items that cut a body's parts: the melee weapon and the severing tool carry it.</summary>
        internal static ItemTag Blade
        {
            get
            {
                if (blade) return blade;
                blade = ScriptableObject.CreateInstance<ItemTag>();
                blade.name = "Blade";
                return blade;
            }
        }
    }
}
