// Stand-in for Unity's player input and screen: the command set that UnityPlayer reads from standard input
// (README.md lists it). Each command acts on the running engine as a keyboard, mouse or screen would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityPlayer
{
    public sealed class Devices
    {
        readonly TextWriter output;
        readonly List<string> releaseNextFrame = new List<string>();

        public Devices(TextWriter output) { this.output = output; }

        /// <summary>Runs one command line; returns how long the game should run before the next one (negative: quit).</summary>
        public double Execute(string line)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return 0;
            string argument = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0].ToLowerInvariant())
            {
                case "run": return double.Parse(argument, CultureInfo.InvariantCulture);
                case "click": Click(argument); break;
                case "type": Type(argument); break;
                // The action stays down for one frame only, because AfterFrame releases it after
                // the game's next frame.
                case "press": Hold(argument, true); releaseNextFrame.Add(argument); break;
                case "hold": Hold(argument, true); break;
                case "release": Hold(argument, false); break;
                case "set": Set(argument); break;
                case "slide": Slide(argument); break;
                case "choose": Choose(argument); break;
                case "mic": Mic(argument); break;
                case "screen": Screen(); break;
                case "view": View(); break;
                case "quit": return -1;
                default: output.WriteLine($"Unknown command '{words[0]}'. Commands: run, click, type, press, hold, release, set, slide, choose, mic, screen, view, quit."); break;
            }
            return 0;
        }

        /// <summary>Called after each frame: a pressed action is released once the game has seen it.</summary>
        public void AfterFrame()
        {
            foreach (string name in releaseNextFrame) Hold(name, false);
            releaseNextFrame.Clear();
        }

        static IEnumerable<T> Active<T>() where T : Component => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>An object's name as the screen shows it: a copy of a prefab goes by the prefab's name.</summary>
        static string Name(Component c) => c.name.Replace("(Clone)", "");

        void Click(string name)
        {
            Selectable[] clickable = Active<Selectable>().Where(s => s is Button || s is Toggle).ToArray();
            // The control is found by object name, else by the start of its first text label. The
            // click goes straight to OnPointerClick with no pointer raycast, so, unlike a real
            // click in Unity, it reaches a control even when another one covers it.
            Selectable button = clickable.FirstOrDefault(b => Name(b) == name)
                ?? clickable.FirstOrDefault(b => Label(b)?.StartsWith(name, StringComparison.OrdinalIgnoreCase) == true);
            if (!button) { output.WriteLine($"No button '{name}' on the screen."); return; }
            if (!button.IsInteractable()) { output.WriteLine($"Button '{name}' is disabled."); return; }
            ((IPointerClickHandler)button).OnPointerClick(new PointerEventData(EventSystem.current));
        }

        /// <summary>A control that is on the screen and can be used, by name (or the message why not).</summary>
        T Control<T>(string name, string kind) where T : Selectable
        {
            T control = Active<T>().FirstOrDefault(c => Name(c) == name);
            if (!control) output.WriteLine($"No {kind} '{name}' on the screen.");
            else if (!control.IsInteractable()) output.WriteLine($"{char.ToUpper(kind[0]) + kind[1..]} '{name}' is disabled.");
            else return control;
            return null;
        }

        void Slide(string argument)
        {
            string[] parts = argument.Split(' ', 2);
            if (parts.Length < 2 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) { output.WriteLine("slide NAME VALUE"); return; }
            if (Control<Slider>(parts[0], "slider") is Slider slider) slider.value = value;
        }

        void Choose(string argument)
        {
            string[] parts = argument.Split(' ', 2);
            if (Control<TMP_Dropdown>(parts[0], "dropdown") is not TMP_Dropdown dropdown) return;
            string option = parts.Length > 1 ? parts[1] : "";
            int index = dropdown.options.FindIndex(o => o.text == option);
            if (index < 0) index = dropdown.options.FindIndex(o => o.text.StartsWith(option, StringComparison.OrdinalIgnoreCase));
            if (index < 0) output.WriteLine($"No option '{option}' in '{parts[0]}'.");
            else dropdown.value = index;
        }

        /// <summary>A tone of HZ at AMPLITUDE (1 is full scale) reaching the microphone for SECONDS, as a voice would.</summary>
        void Mic(string argument)
        {
            float[] v = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            if (v.Length < 3) { output.WriteLine("mic HZ AMPLITUDE SECONDS"); return; }
            // This feeds a pure sine, with t as the clock in seconds: "mic 440 0.5 2" feeds a 440
            // Hz wave peaking at half scale for two seconds.
            Microphone.Feed(t => v[1] * (float)Math.Sin(2 * Math.PI * v[0] * t), v[2]);
        }

        void Type(string argument)
        {
            string[] parts = argument.Split(' ', 2);
            if (Control<TMP_InputField>(parts[0], "input field") is not TMP_InputField field) return;
            field.text = parts.Length > 1 ? parts[1] : "";
            field.onEndEdit.Invoke(field.text);
        }

        void Hold(string name, bool down)
        {
            if (!name.Contains('/') && Enum.TryParse(name, true, out Key key))
            {
                if (down) InputDeviceState.PressKey(key); else InputDeviceState.ReleaseKey(key);
            }
            else if ((down ? InputDeviceState.Press(name) : InputDeviceState.Release(name)) == 0)
                output.WriteLine($"No input action '{name}'.");
        }

        void Set(string argument)
        {
            string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float x = parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : 0f;
            float y = parts.Length > 2 ? float.Parse(parts[2], CultureInfo.InvariantCulture) : 0f;
            if (InputDeviceState.Set(parts[0], new Vector2(x, y)) == 0) output.WriteLine($"No input action '{parts[0]}'.");
        }

        static string Label(Selectable button) => button.GetComponentsInChildren<TMP_Text>().FirstOrDefault()?.text;

        /// <summary>Prints what the screen shows: per canvas, each text, input field, button, toggle, slider and dropdown that is active, then the
        /// world-space texts in front of the camera.</summary>
        void Screen()
        {
            output.WriteLine($"--- screen: {SceneManager.GetActiveScene().name} ---");
            foreach (Canvas canvas in Active<Canvas>().Where(c => c.transform.parent == null || !c.transform.parent.GetComponentInParent<Canvas>()))
            {
                output.WriteLine($"[{Name(canvas)}]");
                Print(canvas.transform);
            }
            Camera camera = Camera.main;
            TextMeshPro[] world = camera ? Active<TextMeshPro>().Where(t => t.enabled && t.text.Length > 0 && !t.GetComponentInParent<Canvas>() && InView(camera, t.transform.position)).ToArray() : new TextMeshPro[0];
            if (world.Length > 0) output.WriteLine("[World]");
            foreach (TextMeshPro text in world) output.WriteLine($"  {Name(text)}: {text.text} ({Hex(text.color)}, {Distance(camera, text.transform.position):0.0} m)");
            output.WriteLine("--- end of screen ---");
        }

        void Print(Transform node)
        {
            foreach (Transform child in node)
            {
                if (!child.gameObject.activeInHierarchy) continue;
                if (child.GetComponent<Canvas>()) continue;
                if (child.TryGetComponent(out CanvasGroup group) && group.alpha <= 0f) continue;
                if (child.TryGetComponent(out Button button))
                {
                    string texts = string.Join(" ", button.GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t.Length > 0));
                    output.WriteLine($"  <{Name(button)}> {texts}{(button.IsInteractable() ? "" : " (disabled)")}");
                }
                else if (child.TryGetComponent(out TMP_InputField field))
                    output.WriteLine($"  {Name(field)}: [{field.text}]{(field.IsInteractable() ? "" : " (disabled)")}");
                else if (child.TryGetComponent(out Toggle toggle))
                    output.WriteLine($"  <{Name(toggle)}> {string.Concat(toggle.GetComponentsInChildren<TMP_Text>().Select(t => t.text + " "))}{(toggle.isOn ? "on" : "off")}{Disabled(toggle)}");
                else if (child.TryGetComponent(out Slider slider))
                    output.WriteLine(FormattableString.Invariant($"  {Name(slider)}: {slider.value:0.##} ({slider.minValue:0.##} to {slider.maxValue:0.##}){Disabled(slider)}"));
                else if (child.TryGetComponent(out TMP_Dropdown dropdown))
                    output.WriteLine($"  {Name(dropdown)}: {(dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "")} [{string.Join(" | ", dropdown.options.Select(o => o.text))}]{Disabled(dropdown)}");
                else
                {
                    if (child.TryGetComponent(out TMP_Text text) && text.enabled && text.text.Length > 0) output.WriteLine($"  {Name(text)}: {text.text}");
                    Print(child);
                }
            }
        }

        static string Disabled(Selectable control) => control.IsInteractable() ? "" : " (disabled)";

        const float VerticalFieldOfView = 60f, Aspect = 16f / 9f;

        /// <summary>Stands in for the rendered picture: the active camera, then each active object with a renderer or collider
        /// in its field of view, nearest first, with its position, facing and distance.</summary>
        void View()
        {
            Camera camera = Camera.main;
            if (!camera) { output.WriteLine("No active camera."); return; }
            Transform eye = camera.transform;
            output.WriteLine($"--- view: camera at {Format(eye.position)} facing {Format(eye.forward)} ---");
            // A large object (the ground, a wall) is in view where the line of sight meets it, wherever its centre is.
            var hits = new RaycastHit[64];
            int count = Physics.RaycastNonAlloc(eye.position, eye.forward, hits, 1000f, ~0, QueryTriggerInteraction.UseGlobal);
            var inSight = hits.Take(count).Select(hit => hit.collider.gameObject).ToHashSet();
            // No occlusion is worked out here. An object behind another still appears if its
            // centre is in the view cone or the central ray passes through it, unlike in a
            // rendered picture.
            var seen = Active<Renderer>().Where(r => r.enabled && r.shadowCastingMode != ShadowCastingMode.ShadowsOnly).Select(r => r.gameObject).Concat(Active<Collider>().Where(c => c.enabled).Select(c => c.gameObject)).Distinct()
                .Where(go => !eye.IsChildOf(go.transform) && (InView(camera, Center(go)) || inSight.Contains(go)))
                .OrderBy(go => Distance(camera, Center(go)));
            foreach (GameObject go in seen)
                output.WriteLine($"  {go.name.Replace("(Clone)", "")} at {Format(go.transform.position)} facing {Format(go.transform.forward)}, {Distance(camera, Center(go)):0.0} m{Looks(go)}");
            output.WriteLine("--- end of view ---");
        }

        /// <summary>What the picture shows of an object beyond its place: the colour its renderer's property block holds,
        /// and the state its Animator (on it or a parent) last played.</summary>
        static string Looks(GameObject go)
        {
            var block = new MaterialPropertyBlock();
            if (go.TryGetComponent(out Renderer renderer)) renderer.GetPropertyBlock(block);
            string looks = block.colors.TryGetValue("_BaseColor", out Color color) ? ", " + Hex(color) : "";
            Animator animator = go.GetComponentInParent<Animator>();
            return animator && animator.states.TryGetValue(0, out string state) ? looks + ", playing " + state : looks;
        }

        static Vector3 Center(GameObject go) => go.TryGetComponent(out Collider c) && c.enabled ? c.bounds.center : go.transform.position;

        static float Distance(Camera camera, Vector3 point) => Vector3.Distance(camera.transform.position, point);

        static bool InView(Camera camera, Vector3 point)
        {
            Vector3 local = camera.transform.InverseTransformPoint(point);
            // The cone uses a fixed 60° vertical field of view and a 16:9 aspect, not the camera's
            // own settings or the real screen, with a 0.05 m near limit. At 10 m, tan 30° ≈ 0.577,
            // so a point is in view when |y| ≤ 5.77 and |x| ≤ 10.26.
            float tan = MathF.Tan(VerticalFieldOfView * 0.5f * Mathf.Deg2Rad);
            return local.z > 0.05f && Mathf.Abs(local.y) <= local.z * tan && Mathf.Abs(local.x) <= local.z * tan * Aspect;
        }

        static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00;-0.00;0.00}, {1:0.00;-0.00;0.00}, {2:0.00;-0.00;0.00})", v.x, v.y, v.z);

        /// <summary>
        /// Each channel is clamped and truncated to a byte: 0.5 gives 127 (7F).
        /// </summary>
        static string Hex(Color c) => $"#{(int)(Mathf.Clamp01(c.r) * 255):X2}{(int)(Mathf.Clamp01(c.g) * 255):X2}{(int)(Mathf.Clamp01(c.b) * 255):X2}";
    }
}
