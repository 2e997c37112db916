/*
 * Shows a note's title and body, authored as a ScriptableObject asset, on two TextMeshPro labels.
 * ReadableNote copies the asset's text on Awake, also in edit mode, and on inspector validation,
 * and blanks the labels when no asset is assigned.
 */
using TMPro;
using UnityEngine;

namespace Notes
{
    [CreateAssetMenu(menuName = "Project S/Notes/Note")]
    public sealed class NoteDefinition : ScriptableObject
    {
        [SerializeField]
        private string title;

        [TextArea(2, 8)]
        [SerializeField]
        private string body;

        /// <summary>
        /// Unset serialized strings come back as empty, so labels never receive null.
        /// </summary>
        public string Title => title ?? string.Empty;
        public string Body => body ?? string.Empty;
    }

    [ExecuteAlways]
    public sealed class ReadableNote : MonoBehaviour
    {
        [SerializeField]
        private NoteDefinition definition;

        [SerializeField]
        private TMP_Text titleLabel;

        [SerializeField]
        private TMP_Text bodyLabel;

        public NoteDefinition Definition => definition;

        private void Awake()
        {
            Apply();
        }

        private void OnValidate()
        {
            Apply();
        }

        public void Apply()
        {
            // An unassigned label is skipped.
            if (titleLabel) titleLabel.text = definition ? definition.Title : string.Empty;
            if (bodyLabel) bodyLabel.text = definition ? definition.Body : string.Empty;
        }
    }
}
