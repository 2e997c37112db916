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
                case "press": Hold(argument, true); releaseNextFrame.Add(argument); break;
                case "hold": Hold(argument, true); break;
                case "release": Hold(argument, false); break;
                case "set": Set(argument); break;
                case "screen": Screen(); break;
                case "quit": return -1;
                default: output.WriteLine($"Unknown command '{words[0]}'. Commands: run, click, type, press, hold, release, set, screen, quit."); break;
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
            Button button = Active<Button>().FirstOrDefault(b => Name(b) == name)
                ?? Active<Button>().FirstOrDefault(b => Label(b)?.StartsWith(name, StringComparison.OrdinalIgnoreCase) == true);
            if (!button) { output.WriteLine($"No button '{name}' on the screen."); return; }
            if (!button.IsInteractable()) { output.WriteLine($"Button '{name}' is disabled."); return; }
            button.OnPointerClick(new PointerEventData(EventSystem.current));
        }

        void Type(string argument)
        {
            string[] parts = argument.Split(' ', 2);
            TMP_InputField field = Active<TMP_InputField>().FirstOrDefault(f => Name(f) == parts[0]);
            if (!field) { output.WriteLine($"No input field '{parts[0]}' on the screen."); return; }
            if (!field.IsInteractable()) { output.WriteLine($"Input field '{parts[0]}' is disabled."); return; }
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

        static string Label(Button button) => button.GetComponentsInChildren<TMP_Text>().FirstOrDefault()?.text;

        /// <summary>Prints what the screen shows: per canvas, each text, input field and button that is active.</summary>
        void Screen()
        {
            output.WriteLine($"--- screen: {SceneManager.GetActiveScene().name} ---");
            foreach (Canvas canvas in Active<Canvas>().Where(c => c.transform.parent == null || !c.transform.parent.GetComponentInParent<Canvas>()))
            {
                output.WriteLine($"[{Name(canvas)}]");
                Print(canvas.transform);
            }
            output.WriteLine("--- end of screen ---");
        }

        void Print(Transform node)
        {
            foreach (Transform child in node)
            {
                if (!child.gameObject.activeInHierarchy) continue;
                if (child.GetComponent<Canvas>()) continue;
                if (child.TryGetComponent(out Button button))
                {
                    string texts = string.Join(" ", button.GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t.Length > 0));
                    output.WriteLine($"  <{Name(button)}> {texts}{(button.IsInteractable() ? "" : " (disabled)")}");
                }
                else if (child.TryGetComponent(out TMP_InputField field))
                    output.WriteLine($"  {Name(field)}: [{field.text}]{(field.IsInteractable() ? "" : " (disabled)")}");
                else
                {
                    if (child.TryGetComponent(out TMP_Text text) && text.text.Length > 0) output.WriteLine($"  {Name(text)}: {text.text}");
                    Print(child);
                }
            }
        }
    }
}
