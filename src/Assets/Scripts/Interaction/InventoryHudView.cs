/*
 * Draws a row of inventory slots for the local player's InteractionController, with one generated
 * cell per controller slot, and animates the bar's fade and the held slot's scale. Update drives
 * everything each frame. It rebuilds the cells when SlotCount changes. It marks the content dirty
 * on controller events, on an input-device switch or on a change of held slot. It repaints text
 * and colours through Refresh only while dirty, then eases alpha and scale in Animate. Awake
 * resolves the controller, bar and group and caches four slot input actions, whose bindings become
 * the key labels.
 */
using Physical;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace Interaction
{
    /// <summary>
    /// Inventory slot bar for the local player.
    /// </summary>
    public sealed class InventoryHudView : MonoBehaviour
    {
        /// <summary>
        /// slotSize is both the width and height of each square cell and the bar's height; Build
        /// combines it with slotSpacing to lay the row out centred.
        /// </summary>
        [Header("Layout")]
        [SerializeField, Min(24f)] private float slotSize = 74f;
        [SerializeField, Min(0f)] private float slotSpacing = 8f;

        [Header("Colours")]
        [SerializeField] private Color emptySlot = new Color(0.09f, 0.10f, 0.12f, 0.55f);
        [SerializeField] private Color filledSlot = new Color(0.14f, 0.17f, 0.19f, 0.8f);
        [SerializeField] private Color activeSlot = new Color(0.22f, 0.67f, 0.61f, 0.92f);
        [SerializeField] private Color keyLabel = new Color(0.78f, 0.86f, 0.88f, 0.75f);
        [SerializeField] private Color itemLabel = new Color(0.98f, 0.97f, 0.91f, 1f);

        [Header("Feel")]
        [SerializeField, Min(1f)] private float fadeSharpness = 14f;
        [SerializeField, Min(1f)] private float selectSharpness = 18f;
        /// <summary>
        /// idleAlpha is the bar's target opacity when no slot holds an item.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float idleAlpha = 0.45f;
        /// <summary>
        /// After the held slot changes, the bar stays fully opaque for this many unscaled seconds.
        /// </summary>
        [SerializeField, Min(0f)] private float highlightSeconds = 1.6f;

        [SerializeField] private InteractionController controller;
        [SerializeField] private RectTransform bar;
        [SerializeField] private CanvasGroup barGroup;

        /// <summary>
        /// Cells line up with controller slots by index.
        /// </summary>
        private readonly System.Collections.Generic.List<Cell> cells = new();
        private InputAction[] slotActions;
        /// <summary>
        /// Slot count the cells were last built for; -1 makes the first Update with a controller
        /// run Build.
        /// </summary>
        private int builtFor = -1;
        private int displayedActive = -1;
        private bool contentDirty = true;
        private float highlightRemaining;
        private float targetAlpha = 1f;
        /// <summary>
        /// True when the last device to update was a gamepad; it selects the binding display
        /// scheme.
        /// </summary>
        private bool gamepad;

        /// <summary>
        /// Handles for one generated slot, plus its animated scale, which persists between frames
        /// so Animate can ease it.
        /// </summary>
        private sealed class Cell
        {
            public RectTransform Root;
            public Image Background;
            public TMP_Text Key;
            public TMP_Text Item;
            public float Scale = 1f;
        }

        private void Awake()
        {
            if (!controller)
            {
                controller = GetComponentInParent<InteractionController>();
            }

            if (!bar)
            {
                bar = transform as RectTransform;
            }

            if (!barGroup)
            {
                barGroup = GetComponent<CanvasGroup>();
            }

            // Without a motor all four actions stay null, and SlotBinding falls back to plain slot
            // numbers; slots past the fourth always show numbers.
            var motor = controller ? controller.GetComponent<Player.PlayerMotor>() : null;
            slotActions = new InputAction[4];
            for (int i = 0; i < slotActions.Length; i++)
            {
                slotActions[i] = motor ? motor.GetAction("Slot" + (i + 1)) : null;
            }
        }

        private void OnEnable()
        {
            if (!controller)
            {
                return;
            }

            // Both events only set the dirty flag, so several events in one frame cause a single
            // Refresh in the next Update.
            controller.InventoryChanged += MarkDirty;
            controller.PromptStateChanged += MarkDirty;
            // Forces a repaint, since events raised while disabled were not received.
            contentDirty = true;
        }

        private void OnDisable()
        {
            if (!controller)
            {
                return;
            }

            controller.InventoryChanged -= MarkDirty;
            controller.PromptStateChanged -= MarkDirty;
        }

        private void MarkDirty() => contentDirty = true;

        private void Update()
        {
            if (!controller || !bar)
            {
                return;
            }

            // A device switch changes the binding text, so the labels must be rewritten.
            if (TrackInputDevice())
            {
                contentDirty = true;
            }

            if (builtFor != controller.SlotCount)
            {
                Build(controller.SlotCount);
            }

            // A change in the held slot restarts the highlight timer, which keeps the bar at full
            // opacity.
            int active = controller.HeldOriginSlot;
            if (active != displayedActive)
            {
                displayedActive = active;
                highlightRemaining = highlightSeconds;
                contentDirty = true;
            }

            if (contentDirty)
            {
                contentDirty = false;
                Refresh();
            }

            if (highlightRemaining > 0f)
            {
                // Unscaled time keeps the countdown and easing running while Time.timeScale is
                // zero.
                highlightRemaining = Mathf.Max(0f, highlightRemaining - Time.unscaledDeltaTime);
            }

            Animate();
        }

        private void Build(int count)
        {
            // Old cells are destroyed before rebuilding; the Root check skips cells whose object
            // is already gone.
            foreach (var cell in cells)
            {
                if (cell.Root)
                {
                    PurrNet.UnityProxy.Destroy(cell.Root.gameObject);
                }
            }

            cells.Clear();
            builtFor = count;
            if (count <= 0)
            {
                return;
            }

            // Example: 4 slots of 74 with spacing 8 gives 4*74 + 3*8 = 320 wide.
            float width = count * slotSize + (count - 1) * slotSpacing;
            bar.sizeDelta = new Vector2(width, slotSize);
            for (int i = 0; i < count; i++)
            {
                // Cell centres are relative to the bar's centre: with the example above they are
                // -123, -41, 41 and 123.
                float x = -width * 0.5f + slotSize * 0.5f + i * (slotSize + slotSpacing);
                cells.Add(CreateCell(i, x));
            }

            // Resetting here makes the held-slot check later in the same Update see a change and
            // restart the highlight.
            displayedActive = -1;
            contentDirty = true;
        }

        private Cell CreateCell(int index, float x)
        {
            var go = new GameObject("Slot" + (index + 1),
                typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(bar, false);
            rect.sizeDelta = new Vector2(slotSize, slotSize);
            rect.anchoredPosition = new Vector2(x, 0f);

            var background = go.GetComponent<Image>();
            background.color = emptySlot;
            // Cells do not catch pointer raycasts; Animate likewise turns off blocksRaycasts on
            // the group.
            background.raycastTarget = false;

            var key = CreateLabel(rect, "Key", TextAlignmentOptions.TopLeft, 16f,
                keyLabel, new Vector2(6f, -4f));
            var item = CreateLabel(rect, "Item", TextAlignmentOptions.Bottom, 14f,
                itemLabel, new Vector2(0f, 6f));

            return new Cell { Root = rect, Background = background, Key = key, Item = item };
        }

        private static TMP_Text CreateLabel(RectTransform parent, string name,
            TextAlignmentOptions alignment, float size, Color colour, Vector2 offset)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            // Labels stretch over the cell, inset 4 units on each side, then shift by offset; the
            // key's (6, -4) moves it right and down.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(4f, 4f);
            rect.offsetMax = new Vector2(-4f, -4f);
            rect.anchoredPosition += offset;

            var text = go.AddComponent<TextMeshProUGUI>();
            text.alignment = alignment;
            text.fontSize = size;
            text.color = colour;
            text.raycastTarget = false;
            // Long names stay on one line and are cut with an ellipsis.
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        private void Refresh()
        {
            bool occupied = false;
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var item = controller.SlotItem(i);
                bool active = i == controller.HeldOriginSlot;
                if (item)
                {
                    occupied = true;
                }

                cell.Key.text = SlotBinding(i);
                cell.Item.text = DisplayName(item);
                cell.Background.color = active ? activeSlot : item ? filledSlot : emptySlot;
                cell.Item.color = itemLabel;
            }

            // The bar fades to idleAlpha only when every slot is empty.
            targetAlpha = occupied ? 1f : idleAlpha;
        }

        private void Animate()
        {
            if (barGroup)
            {
                // While the highlight timer runs, the bar targets full opacity whatever the slots
                // hold.
                float target = highlightRemaining > 0f ? 1f : targetAlpha;
                barGroup.alpha = Mathf.Lerp(barGroup.alpha, target,
                    1f - Mathf.Exp(-fadeSharpness * Time.unscaledDeltaTime));
                barGroup.blocksRaycasts = false;
                barGroup.interactable = false;
            }

            float blend = 1f - Mathf.Exp(-selectSharpness * Time.unscaledDeltaTime);
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                if (!cell.Root)
                {
                    continue;
                }

                // The held slot eases up to 112% size and all others ease back to 100%.
                float target = i == controller.HeldOriginSlot ? 1.12f : 1f;
                cell.Scale = Mathf.Lerp(cell.Scale, target, blend);
                cell.Root.localScale = Vector3.one * cell.Scale;
            }
        }

        private string SlotBinding(int index)
        {
            // Indices past the cached actions get a null action and show the plain number.
            var action = slotActions != null && index < slotActions.Length
                ? slotActions[index]
                : null;
            if (action == null)
            {
                return (index + 1).ToString();
            }

            return InteractionPromptView.GetBindingDisplayString(action,
                gamepad ? "Gamepad" : "Keyboard&Mouse", (index + 1).ToString());
        }

        private static string DisplayName(PhysicalItem item)
        {
            if (!item)
            {
                return string.Empty;
            }

            // The definition asset's name is preferred over the item object's own name.
            return item.Definition ? item.Definition.name : item.name;
        }

        /// <summary>
        /// The last device that moved decides the glyph set. Returns true
        /// when that changed this frame.
        /// </summary>
        private bool TrackInputDevice()
        {
            bool previous = gamepad;
            var pad = Gamepad.current;
            if (pad != null && pad.wasUpdatedThisFrame)
            {
                gamepad = true;
            }

            // Keyboard and mouse are checked after the gamepad, so if both update in the same
            // frame, keyboard-and-mouse wins.
            if ((Keyboard.current != null && Keyboard.current.wasUpdatedThisFrame) ||
                (Mouse.current != null && Mouse.current.wasUpdatedThisFrame))
            {
                gamepad = false;
            }

            return previous != gamepad;
        }
    }
}
