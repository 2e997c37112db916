// Stand-in for the Input System actions (UnityEngine.InputSystem: InputActionAsset, InputActionMap, InputAction,
// InputBinding): read from Unity's .inputactions JSON, looked up by name; values come from InputDeviceState and read
// as defaults while an action is disabled. Interactions and processors are not modelled.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        [Flags] public enum DisplayStringOptions { DontIncludeInteractions = 4 }

        public string path { get; set; }
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public sealed class InputAction
    {
        static readonly Dictionary<string, string> ShortNames = new()
        {
            ["leftButton"] = "LMB", ["rightButton"] = "RMB", ["middleButton"] = "MMB",
            ["buttonSouth"] = "A", ["buttonEast"] = "B", ["buttonWest"] = "X", ["buttonNorth"] = "Y",
            ["leftTrigger"] = "LT", ["rightTrigger"] = "RT", ["leftShoulder"] = "LB", ["rightShoulder"] = "RB",
            ["leftStickPress"] = "LS", ["rightStickPress"] = "RS", ["dpad"] = "D-Pad",
        };

        readonly InputState state = new();
        readonly List<InputBinding> bindingList = new();
        InputDevice lastDevice;

        internal InputAction(string name) => this.name = name;

        public string name { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => bindingList;
        /// <summary>
        /// In this stub activeControl is the device itself (the keyboard or mouse chosen in Drive),
        /// not the single key or button control that Unity reports.
        /// </summary>
        public InputControl activeControl => enabled && state.value.sqrMagnitude > 0f ? lastDevice : null;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public bool IsPressed() => enabled && state.pressed;
        public bool WasPressedThisFrame() => enabled && state.pressedThisFrame;
        public bool WasReleasedThisFrame() => enabled && state.releasedThisFrame;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            Vector2 value = enabled ? state.value : Vector2.zero;
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)value;
            // Reading a float gives the x component of the stored Vector2 in this stub, whereas
            // Unity throws when the requested type does not match the type of the action's
            // control.
            if (typeof(TValue) == typeof(float)) return (TValue)(object)value.x;
            throw new InvalidOperationException($"Cannot read value of type {typeof(TValue).Name} from action '{name}'");
        }

        /// <summary>
        /// The options argument is ignored in this stub, unlike Unity, which honours it. Names come
        /// from the binding path text, so a composite whose parts are "&lt;Keyboard&gt;/w" and
        /// "&lt;Keyboard&gt;/a" gives "W/A".
        /// </summary>
        public string GetBindingDisplayString(int bindingIndex, InputBinding.DisplayStringOptions options = default)
        {
            InputBinding binding = bindingList[bindingIndex];
            if (!binding.isComposite) return DisplayName(binding.path);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < bindingList.Count && bindingList[i].isPartOfComposite; i++)
                parts.Add(DisplayName(bindingList[i].path));
            return string.Join("/", parts);
        }

        internal void AddBinding(InputBinding binding) => bindingList.Add(binding);

        // The stand-in player is keyboard and mouse: the device of the first such binding drives the action.
        internal void Drive(Vector2 value)
        {
            lastDevice = null;
            foreach (InputBinding binding in bindingList)
                if (!binding.isComposite && (lastDevice = DeviceOf(binding.path)) != null) break;
            lastDevice ??= Keyboard.current;
            state.Set(value);
            lastDevice.MarkUpdated();
        }

        static InputDevice DeviceOf(string path) =>
            path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
            : path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase) || path.StartsWith("<Pointer>", StringComparison.OrdinalIgnoreCase) ? Mouse.current
            : null;

        static string DisplayName(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var words = new List<string>();
            foreach (string segment in path.Split('/'))
            {
                if (segment.Length == 0 || segment.StartsWith("<")) continue;
                if (ShortNames.TryGetValue(segment, out var shortName)) { words.Add(shortName); continue; }
                var word = new System.Text.StringBuilder();
                foreach (char c in segment)
                {
                    if (char.IsUpper(c) && word.Length > 0) word.Append(' ');
                    word.Append(word.Length == 0 ? char.ToUpperInvariant(c) : c);
                }
                words.Add(word.ToString());
            }
            return string.Join(" ", words);
        }
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> actionList = new();

        internal InputActionMap(string name) => this.name = name;

        public string name { get; }
        public IReadOnlyList<InputAction> actions => actionList;
        public bool enabled => actionList.Exists(a => a.enabled);

        public void Enable() { foreach (InputAction action in actionList) action.Enable(); }
        public void Disable() { foreach (InputAction action in actionList) action.Disable(); }

        /// <summary>
        /// Only names are matched here, case-insensitively. Unity also accepts an action's ID, but
        /// this stub never finds one: it returns null, or throws when throwIfNotFound is set.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = actionList.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'", nameof(actionNameOrId));
            return found;
        }

        internal void Add(InputAction action) => actionList.Add(action);
    }

    public sealed class InputActionAsset : ScriptableObject, ICloneable
    {
        static readonly List<InputActionAsset> live = new();
        readonly List<InputActionMap> maps = new();
        string json = "{}";

        internal static void ForgetAll() => live.Clear();

        internal static InputActionAsset[] Live
        {
            get { live.RemoveAll(a => !a); return live.ToArray(); }
        }

        public static InputActionAsset FromJson(string json)
        {
            InputActionAsset asset = CreateInstance<InputActionAsset>();
            asset.json = json;
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
            { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            JsonElement root = document.RootElement;
            asset.name = Text(root, "name");
            foreach (JsonElement mapJson in Items(root, "maps"))
            {
                var map = new InputActionMap(Text(mapJson, "name"));
                foreach (JsonElement actionJson in Items(mapJson, "actions"))
                    map.Add(new InputAction(Text(actionJson, "name")));
                foreach (JsonElement bindingJson in Items(mapJson, "bindings"))
                    map.FindAction(Text(bindingJson, "action"))?.AddBinding(new InputBinding
                    {
                        path = Text(bindingJson, "path"),
                        groups = Text(bindingJson, "groups"),
                        isComposite = Flag(bindingJson, "isComposite"),
                        isPartOfComposite = Flag(bindingJson, "isPartOfComposite"),
                    });
                asset.maps.Add(map);
            }
            live.Add(asset);
            return asset;
        }

        /// <summary>
        /// As with actions, this stub does not match a map ID, unlike Unity.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            InputActionMap found = maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in '{name}'", nameof(nameOrId));
            return found;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            InputAction found = null;
            if (slash >= 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else foreach (InputActionMap map in maps) if ((found = map.FindAction(actionNameOrId)) != null) break;
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return found;
        }

        // Instantiate reads the asset afresh, as Unity's copy does: new maps and actions, all disabled.
        object ICloneable.Clone()
        {
            InputActionAsset copy = FromJson(json);
            copy.name = name + "(Clone)";
            return copy;
        }

        static string Text(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : string.Empty;

        static bool Flag(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.True;

        static IEnumerable<JsonElement> Items(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Array.Empty<JsonElement>();
    }
}
