// The player prefab (Assets/Design/Prefabs/Player.prefab) that PurrNet's PlayerSpawner spawns for each player:
// the network player with its motor, character controller, presentation, interactions, health and spectator view,
// its footsteps, heard when it sprints, and its cries when hurt, the animated body that others see (bones, the emotes'
// Animator), its ragdoll (bones under a physics root, dismemberment parts, a drag handle, its NetworkBones) that stands
// up again after a few seconds, the first-person camera (pivot, motion node, camera) with the HUD canvas under it (emote
// wheel, interaction prompt, slot bar), the name plate, and voice chat (MetaVc with the microphone input, the activity
// filter and PurrNet's voice provider) on the root. Its NetworkTransform sends the owner's pose to the others.
using System.Collections.Generic;
using System.Linq;
using Interaction;
using MetaVoiceChat;
using MetaVoiceChat.Input.Mic;
using Perception;
using Physical;
using Player;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Voice;

namespace Design
{
    /// <summary>
    /// Builds the player object once and hands the same object to every caller; each component is
    /// wired to nodes and components made earlier in Build, so the order of steps inside it
    /// matters.
    /// </summary>
    internal static class PlayerPrefab
    {
        /// <summary>
        /// Holds the built player; it stays null until the first Get call.
        /// </summary>
        private static GameObject prefab;

        /// <summary>
        /// The ??= runs Build through Engine.Asset only while prefab is null, so once a non-null
        /// result is stored, every later call returns it without building again.
        /// </summary>
        internal static GameObject Get() => prefab ??= Engine.Asset(Build);

        private static GameObject Build()
        {
            var player = new GameObject("Player");
            // The camera chain is Player, CameraPivot, CameraMotion, Camera, CarryAnchor, with the
            // pivot 1.6 above the root; the motor gets only the pivot, while the presentation gets
            // both the pivot and the motion node.
            var pivot = BuildList.Node("CameraPivot", player.transform, typeof(Transform)).transform;
            pivot.localPosition = new Vector3(0f, 1.6f, 0f);
            var cameraMotion = BuildList.Node("CameraMotion", pivot, typeof(Transform)).transform;
            var camera = BuildList.Node("Camera", cameraMotion, typeof(Transform), typeof(Camera)).GetComponent<Camera>();
            // CarryAnchor sits 1.15 ahead of the camera along its local forward axis; the
            // interactions line below finds it again by this name, so renaming it here breaks that
            // lookup.
            BuildList.Node("CarryAnchor", camera.transform, typeof(Transform)).transform.localPosition = new Vector3(0f, 0f, 1.15f);

            var motor = player.AddComponent<PlayerMotor>()
                .Set("actions", BuildList.Actions())
                .Set("cameraPivot", pivot);
            // The CharacterController is fetched rather than added, so it has to be on the player
            // once PlayerMotor is; without it the three settings below fail on a missing
            // component.
            var controller = player.GetComponent<CharacterController>();
            // With height 1.8 and center 0.9 the capsule runs from 0.9 - 0.9 = 0 at the root to
            // 0.9 + 0.9 = 1.8, so the root stands at the feet and the 1.6 camera pivot lies inside
            // the capsule's top.
            controller.height = 1.8f;
            controller.radius = 0.35f;
            controller.center = new Vector3(0f, 0.9f, 0f);
            var presentation = player.AddComponent<PlayerPresentation>()
                .Set("cameraPivot", pivot)
                .Set("cameraMotion", cameraMotion);
            var interactions = player.AddComponent<InteractionController>()
                .Set("aim", camera.transform)
                .Set("carryAnchor", camera.transform.Find("CarryAnchor"));
            // The spectator view renders through the same Camera the player uses.
            var spectator = player.AddComponent<NetworkSpectator>()
                .Set("actions", BuildList.Actions())
                .Set("viewCamera", camera);
            var health = player.AddComponent<NetworkHealth>();
            var ragdoll = BuildList.Node("Ragdoll", player.transform, typeof(Transform));
            // The code takes element 0 of the array CombatBay.Body returns as the pelvis, so that
            // array's first entry has to be the pelvis bone.
            var bones = CombatBay.Body(player, ragdoll.transform);
            player.AddComponent<NetworkRagdoll>()
                .Set("physicsRoot", ragdoll)
                .Set("pelvis", bones[0].transform)
                .Set("bodies", bones)
                .Set("autoRecoverSeconds", 3f);
            // The presentation gets the same pelvis and Ragdoll node as NetworkRagdoll, so both
            // work on one set of bones.
            presentation.Set("ragdollPelvis", bones[0].transform).Set("ragdollBody", ragdoll);
            player.AddComponent<RagdollHandle>();
            player.AddComponent<NetworkDismemberment>();
            // AnimatedBody fetches NetworkDismemberment and the DismembermentPart components
            // already on the player, so it has to run after the ragdoll body is built and
            // NetworkDismemberment is added.
            AnimatedBody(player, presentation);
            player.AddComponent<NetworkBones>();
            player.AddComponent<NetworkTransform>();

            // The HUD canvas hangs under the camera, and the whole Hud object is what
            // NetworkPlayer receives as interactionHud.
            var hud = BuildList.Node("Hud", camera.transform, typeof(RectTransform), typeof(Canvas));
            EmoteWheel(hud.transform);
            InteractionHud(hud.transform);

            // Every value passed here is created above, so this block has to stay after all of
            // them.
            player.AddComponent<NetworkPlayer>()
                .Set("motor", motor)
                .Set("playerCamera", camera)
                .Set("interactionHud", hud)
                .Set("presentation", presentation)
                .Set("interactions", interactions)
                .Set("spectator", spectator)
                .Set("characterController", controller)
                .Set("health", health);
            // The footsteps event type is created and named here; the pain stimulus below gets its
            // own unnamed event type, so the two stimuli never share a type.
            var footsteps = ScriptableObject.CreateInstance<PerceptionEventType>();
            footsteps.name = "Footsteps";
            player.AddComponent<PerceptionStimulus>().Set("type", footsteps).Set("repeatFalloff", 0f);
            // The movement emitter is given no stimulus here, while the pain emitter's is set
            // explicitly; because the pain stimulus is added after it, the footsteps stimulus
            // stays the first PerceptionStimulus on the object.
            player.AddComponent<MovementStimulusEmitter>().Set("minimumSpeed", 5f);
            player.AddComponent<PainStimulusEmitter>().Set("stimulus", player.AddComponent<PerceptionStimulus>().Set("type", ScriptableObject.CreateInstance<PerceptionEventType>()));

            // The nameplate floats 2.15 above the root, 0.35 above the capsule's 1.8 top, and
            // carries a TextMeshPro label child.
            var nameplate = BuildList.Node("Nameplate", player.transform, typeof(Transform), typeof(PlayerNameplateView));
            nameplate.transform.localPosition = new Vector3(0f, 2.15f, 0f);
            BuildList.Node("Label", nameplate.transform, typeof(RectTransform), typeof(TextMeshPro));

            player.AddComponent<VcMicAudioInput>();
            // MetaVc is created inline and handed to the activity filter in the same statement,
            // beside the microphone input and the voice provider on the root.
            player.AddComponent<VoiceActivityInputFilter>().Set("metaVc", player.AddComponent<MetaVc>());
            player.AddComponent<PurrNetVoiceProvider>();
            return player;
        }

        /// <summary>The body others see while the player stands: the presentation's eleven bones as blank placeholder boxes (the
        /// left arm the EmoteLeftArm that Point turns) and the Animator that plays emotes. A limb's own renderer is its intact
        /// presentation, a copy under it the damaged one that shows while another part is severed and hides with its own part.</summary>
        private static void AnimatedBody(GameObject player, PlayerPresentation presentation)
        {
            // The Animator sits on the AnimatedBody node, and every bone below is a direct child
            // of it.
            var body = BuildList.Node("AnimatedBody", player.transform, typeof(Transform), typeof(Animator));
            presentation.Set("animatedBody", body);
            // Each row gives the PlayerPresentation field the bone is set into, the node name, its
            // local position and its region; rows with region None (pelvis, torso, head) get no
            // damaged copy and stay out of the intact list.
            var bones = new (string field, string name, Vector3 position, DismembermentRegion region)[]
            {
                ("pelvis", "Pelvis", new Vector3(0f, 0.9f, 0f), DismembermentRegion.None),
                ("torso", "Torso", new Vector3(0f, 1.2f, 0f), DismembermentRegion.None),
                ("head", "Head", new Vector3(0f, 1.65f, 0f), DismembermentRegion.None),
                ("leftArm", "EmoteLeftArm", new Vector3(-0.32f, 1.32f, 0f), DismembermentRegion.LeftArm),
                ("leftLowerArm", "LeftLowerArm", new Vector3(-0.32f, 0.98f, 0f), DismembermentRegion.LeftArm),
                ("rightArm", "RightArm", new Vector3(0.32f, 1.32f, 0f), DismembermentRegion.RightArm),
                ("rightLowerArm", "RightLowerArm", new Vector3(0.32f, 0.98f, 0f), DismembermentRegion.RightArm),
                ("leftLeg", "LeftLeg", new Vector3(-0.12f, 0.6f, 0f), DismembermentRegion.LeftLeg),
                ("leftLowerLeg", "LeftLowerLeg", new Vector3(-0.12f, 0.2f, 0f), DismembermentRegion.LeftLeg),
                ("rightLeg", "RightLeg", new Vector3(0.12f, 0.6f, 0f), DismembermentRegion.RightLeg),
                ("rightLowerLeg", "RightLowerLeg", new Vector3(0.12f, 0.2f, 0f), DismembermentRegion.RightLeg),
            };
            var damaged = new Dictionary<DismembermentRegion, List<Renderer>>();
            var intact = new List<Renderer>();
            foreach (var (field, name, position, region) in bones)
            {
                var bone = BuildList.Node(name, body.transform, typeof(Transform), typeof(MeshRenderer)).transform;
                bone.localPosition = position;
                presentation.Set(field, bone);
                if (region == DismembermentRegion.None) continue;
                intact.Add(bone.GetComponent<Renderer>());
                // TryAdd creates a region's list only on its first bone, so each limb region ends
                // with two damaged renderers, upper then lower; for LeftArm those are the copies
                // under EmoteLeftArm and LeftLowerArm.
                damaged.TryAdd(region, new List<Renderer>());
                // The damaged copy reuses the bone's name but is a child of the bone, not of
                // AnimatedBody, so the Find calls below still reach the bone itself.
                damaged[region].Add(BuildList.Node(name, bone, typeof(Transform), typeof(MeshRenderer)).GetComponent<Renderer>());
            }
            // A DismembermentPart whose Region has no list here, that is any region other than the
            // four limbs, is left unchanged.
            foreach (var part in player.GetComponents<DismembermentPart>())
                if (damaged.TryGetValue(part.Region, out var renderers)) part.Set("damagedPresentationRenderers", renderers.ToArray());
            // The intact array holds eight renderers, two per limb region, in table order.
            player.GetComponent<NetworkDismemberment>().Set("intactPresentationRenderers", intact.ToArray());
            // Find searches only the direct children of AnimatedBody by name, so it depends on the
            // names in the table; the hidden set is the torso plus element 0 of the LeftArm and
            // RightArm lists, the damaged copies under the upper arms.
            presentation.Set("headRenderer", body.transform.Find("Head").GetComponent<Renderer>())
                .Set("localHiddenRenderers", new[] { body.transform.Find("Torso").GetComponent<Renderer>(), damaged[DismembermentRegion.LeftArm][0], damaged[DismembermentRegion.RightArm][0] });
        }

        private static void InteractionHud(Transform hud)
        {
            var prompt = BuildList.Node("InteractionPrompt", hud, typeof(RectTransform), typeof(InteractionPromptView));
            // The Prompt and Context labels sit directly under the prompt, while the fill Image
            // sits one level deeper, under Progress.
            var progress = BuildList.Node("Progress", prompt.transform);
            prompt.GetComponent<InteractionPromptView>()
                .Set("promptLabel", BuildList.Text("Prompt", prompt.transform))
                .Set("contextLabel", BuildList.Text("Context", prompt.transform))
                .Set("progressFill", BuildList.Node("Fill", progress.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>());
            // The inventory bar is created with no fields set here.
            BuildList.Node("InventoryBar", hud, typeof(RectTransform), typeof(InventoryHudView));
        }

        private static void EmoteWheel(Transform hud)
        {
            var wheel = BuildList.Node("EmoteWheel", hud, typeof(RectTransform), typeof(CanvasGroup), typeof(EmoteWheelView));
            // This array fixes the sector order: sectors[i], its Image and its label all belong to
            // emotes[i].
            var emotes = new[] { PlayerEmote.Wave, PlayerEmote.Cheer, PlayerEmote.Point, PlayerEmote.Dance };
            // Sector names are the enum name plus "Sector"; Wave, for example, becomes WaveSector.
            var sectors = emotes.Select(emote => BuildList.Node(emote + "Sector", wheel.transform, typeof(RectTransform), typeof(Image))).ToArray();
            wheel.GetComponent<EmoteWheelView>()
                .Set("group", wheel.GetComponent<CanvasGroup>())
                .Set("selector", (RectTransform)BuildList.Node("Selector", wheel.transform).transform)
                .Set("sectors", sectors.Select(sector => sector.GetComponent<Image>()).ToArray())
                .Set("labels", sectors.Select(sector => BuildList.Text("Label", sector.transform, sector.name.Replace("Sector", ""))).ToArray());
        }
    }
}
