/*
 * Shows a text overlay that refreshes every refreshInterval seconds with the averaged frame rate
 * and the slowest frame of that window. While a NetworkManager runs as server or client, it also
 * shows RTT, tick rate, role and session counts. Update counts frames and tracks the worst frame
 * time on every frame, even while hidden, but rebuilds the text only when the label is enabled and
 * the refresh time has passed. Compose reuses one StringBuilder and looks up the GameSession
 * lazily, retrying at each refresh until one is found. Format and ResolveRttMilliseconds are
 * static and read no Unity state.
 */
using System.Text;
using PurrNet;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Debugging
{
    /// <summary>
    /// Live network diagnostics overlay: frame rate, RTT, tick rate,
    /// session role and player count.
    /// </summary>
    public sealed class NetworkMetricsView : MonoBehaviour
    {
        /// <summary>
        /// The Min attribute keeps the Inspector value at 0.05 s or above, so the refresh can run
        /// at most about 20 times a second.
        /// </summary>
        [Tooltip("Seconds between refreshes. The frame counter averages over this window.")]
        [SerializeField, Min(0.05f)] float refreshInterval = 0.25f;
        [Tooltip("Start visible. F3 toggles at runtime either way.")]
        [SerializeField] bool visibleByDefault = true;
        [SerializeField] TMP_Text label;
        /// <summary>
        /// Reused for every refresh, so composing the text allocates only the final string; 256 is
        /// a starting capacity and the builder grows past it.
        /// </summary>
        readonly StringBuilder builder = new StringBuilder(256);
        GameSession session;
        /// <summary>
        /// Starts at 0, so the first Update with an enabled label refreshes at once.
        /// </summary>
        float nextRefresh;
        int framesSinceRefresh;
        float windowStart;
        float displayedFps;
        float worstFrameMs;

        void Awake()
        {
            if (!label) label = GetComponentInChildren<TMP_Text>(true);
            SetVisible(visibleByDefault);
            // Starts the first averaging window at Awake rather than at time zero.
            windowStart = Time.unscaledTime;
        }

        void Update()
        {
            // Keyboard.current is null when no keyboard is present, and ?? false then skips the
            // toggle; with no label, SetVisible does nothing.
            if (Keyboard.current?.f3Key.wasPressedThisFrame ?? false)
                SetVisible(!label || !label.enabled);

            framesSinceRefresh++;
            worstFrameMs = Mathf.Max(worstFrameMs, Time.unscaledDeltaTime * 1000f);

            // Frames and the worst time keep building up while hidden, so the first refresh after
            // showing averages over the whole hidden span.
            if (!label || !label.enabled || Time.unscaledTime < nextRefresh) return;

            // The floor avoids division by zero; for example, 15 frames over 0.25 s gives 60 FPS.
            var elapsed = Mathf.Max(1e-4f, Time.unscaledTime - windowStart);
            displayedFps = framesSinceRefresh / elapsed;
            framesSinceRefresh = 0;
            windowStart = Time.unscaledTime;
            nextRefresh = Time.unscaledTime + refreshInterval;
            label.text = Compose();
            // Cleared only after Compose, so the text still shows the worst frame of the window
            // that just ended.
            worstFrameMs = 0f;
        }

        void SetVisible(bool value)
        {
            if (label) label.enabled = value;
        }

        /// <summary>
        /// The 0.# pattern keeps at most one decimal, so 59.96 becomes 60 and 16.74 becomes 16.7;
        /// an unavailable value shows a dash instead.
        /// </summary>
        public static string Format(string name, float value, string unit, bool available) =>
            available ? $"{name} {value:0.#}{unit}" : $"{name} —";

        /// <summary>RTT in milliseconds, or -1 when not connected. A server
        /// without a local client reports 0.</summary>
        public static float ResolveRttMilliseconds(bool connected, bool isServerOnly, double rttSeconds)
        {
            // For example, 0.0425 s gives 42.5 ms; -1 tells the caller to treat RTT as
            // unavailable.
            if (!connected) return -1f;
            if (isServerOnly) return 0f;
            return (float)(rttSeconds * 1000d);
        }

        string Compose()
        {
            if (!session)
                session = FindFirstObjectByType<GameSession>();

            var networkManager = NetworkManager.main;
            var tick = networkManager ? networkManager.tickModule : null;
            var connected = networkManager && (networkManager.isServer || networkManager.isClient);
            var isServerOnly = networkManager && networkManager.isServer && !networkManager.isClient;

            builder.Clear();
            builder.Append(Format("FPS", displayedFps, string.Empty, true));
            builder.Append("   ").Append(Format("worst", worstFrameMs, "ms", worstFrameMs > 0f));

            if (!connected)
            {
                builder.Append("   offline");
                return builder.ToString();
            }

            // connected is passed as true because the offline case has already returned; a missing
            // tick module gives an RTT of 0.
            var rtt = ResolveRttMilliseconds(true, isServerOnly, tick?.rtt ?? 0);
            builder.Append("\n").Append(Format("RTT", rtt, "ms", rtt >= 0f));
            // Without a tick module the 0 is never shown, because the available flag is false and
            // a dash is printed.
            builder.Append("   ").Append(Format("tick", tick?.tickRate ?? 0, "Hz", tick != null));
            builder.Append("   ").Append(networkManager.isServer ? (networkManager.isClient ? "host" : "server") : "client");

            if (session)
            {
                builder.Append("\nplayers ").Append(session.ActivePlayers.Count).Append('/')
                       .Append(GameSession.MaxPlayers)
                       .Append("   spectators ").Append(session.Spectators.Count)
                       .Append("   ").Append(session.State);
            }

            return builder.ToString();
        }
    }
}
