/*
 * Shows a session debug readout: mode, state and player count, then one line per roster entry with
 * username, local or remote, and speaking state.
 */
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Debugging
{
    public sealed class Stage1Diagnostics : MonoBehaviour
    {
        [SerializeField] private TMP_Text label;
        [SerializeField] private Button returnButton;
        [Inject] private GameSession session;
        private float nextRefresh;

        private string displayedText;

        private void Awake() => this.Inject();
        private void Start()
        {
            if (returnButton) returnButton.gameObject.SetActive(false);
        }

        private void Update()
        {
            // Nothing is drawn until the injected session exists. After that, the text is rebuilt
            // every 0.25 s of unscaled time and assigned only when it differs.
            if (!session || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            var text = $"{session.Mode} | {session.State} | {session.CurrentPlayerCount} player(s)\n" +
                string.Join("\n", System.Linq.Enumerable.Select(session.Roster,
                    x => $"{x.Username} | {(x.IsLocal ? "LOCAL" : "REMOTE")} | {(x.IsSpeaking ? "SPEAKING" : "quiet")}"));
            if (text == displayedText) return;
            displayedText = text;
            label.text = text;
        }
    }
}
