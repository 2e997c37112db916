/*
 * Fills a label once at startup with a controls guide, reading each action's keyboard-and-mouse
 * and gamepad binding text from the Player map of the assigned input asset. If the asset or the
 * label is missing, the label is left as it is. A missing map or action throws, because every
 * lookup passes throwIfNotFound. Move and Look are fixed text and are not read from bindings.
 */
using Interaction;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Debugging
{
    public sealed class PrototypeGuideView : MonoBehaviour
    {
        [SerializeField] private InputActionAsset actions;
        [SerializeField] private TMPro.TMP_Text label;

        private void Start()
        {
            if (!actions || !label) return;
            InputActionMap player = actions.FindActionMap("Player", true);
            // Each pair of fallback strings goes to the binding lookup together with its action.
            string jump = Bindings(player.FindAction("Jump", true), "Space", "Gamepad button");
            string crouch = Bindings(player.FindAction("Crouch", true), "C", "Right Stick Click");
            string main = Bindings(player.FindAction("MainInteract", true), "Left Click", "Right Trigger");
            string secondary = Bindings(player.FindAction("SecondaryInteract", true), "F", "X / West");
            string release = Bindings(player.FindAction("ReleaseItem", true), "G", "B / East");
            string emote = Bindings(player.FindAction("EmoteWheel", true), "E", "D-Pad Up");
            string mark = Bindings(player.FindAction("Mark", true), "Middle Click", "Right Shoulder");
            string talk = Bindings(player.FindAction("PushToTalk", true), "V", "Left Shoulder");
            // Built only in Start, so bindings changed later are not reflected. The Secondary
            // binding appears twice.
            label.text =
                "PROTOTYPE CONTROLS\n" +
                $"Move  [WASD / Left Stick]     Look  [Mouse / Right Stick]\n" +
                $"Jump  [{jump}]     Toggle crouch  [{crouch}]\n" +
                $"Main  [{main}] — pick up, drag, or use a held item\n" +
                $"Secondary  [{secondary}] — sockets, work, and workstations\n" +
                $"Release  [{release}] — tap to drop, hold to charge a light-item throw\n" +
                $"Emotes  hold [{emote}], aim with Look, release to play\n" +
                $"World marker  [{mark}] — place your player-colour ping\n" +
                $"Voice  [{talk}] — hold to speak in Push-to-Talk mode\n" +
                "Two-player cargo needs a player on each grip; keep Main held to drag bodies\n" +
                $"Workstations  [{secondary}] enter/exit     Ragdoll pad toggles body handling\n" +
                "STAGE 4  Actors reserve POI slots; the bell emits a visible perception pulse\n" +
                "Pick up and read the paper note directly in world space";
        }

        /// <summary>
        /// Asks InteractionPromptView for one display string per control scheme, passing the
        /// matching fallback, and joins them as "keyboard / gamepad".
        /// </summary>
        private static string Bindings(InputAction action, string keyboardFallback, string gamepadFallback)
        {
            string keyboard = InteractionPromptView.GetBindingDisplayString(action, "Keyboard&Mouse", keyboardFallback);
            string gamepad = InteractionPromptView.GetBindingDisplayString(action, "Gamepad", gamepadFallback);
            return keyboard + " / " + gamepad;
        }
    }
}
