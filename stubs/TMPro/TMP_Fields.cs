// Stand-in for TMPro TMP_InputField and TMP_Dropdown: text, limits and options kept; setting the input text
// raises onValueChanged as in Unity (ending an edit is onEndEdit.Invoke(text)); no keyboard editing or popup.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = string.Empty;
        [field: SerializeField] public TMP_Text textComponent { get; set; }
        [field: SerializeField] public int characterLimit { get; set; }
        [field: SerializeField] public LineType lineType { get; set; }
        [field: SerializeField] public ContentType contentType { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new();
        public OnChangeEvent onValueChanged { get; set; } = new();

        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? string.Empty;
                if (lineType == LineType.SingleLine) v = v.Replace("\r", string.Empty).Replace("\n", string.Empty);
                if (v == m_Text) return;
                m_Text = v;
                if (textComponent) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
        }

        [SerializeField] List<OptionData> m_Options = new();
        [SerializeField] int m_Value;

        public List<OptionData> options { get => m_Options; set => m_Options = value; }
        /// <summary>
        /// Only the clamped index is stored here. TMPro's setter also refreshes the caption shown
        /// and raises onValueChanged when the value changes, and this stub has no onValueChanged at
        /// all.
        /// </summary>
        public int value { get => m_Value; set => m_Value = Mathf.Clamp(value, 0, Math.Max(0, m_Options.Count - 1)); }

        public void ClearOptions() { m_Options.Clear(); m_Value = 0; }
        public void AddOptions(List<string> options) => m_Options.AddRange(options.ConvertAll(text => new OptionData(text)));
    }
}
