/*
 * Runs the main menu on top of an injected GameSession. Start wires the input fields and buttons
 * to session calls and subscribes to session events. Each state, roster, color or role change
 * re-runs Refresh, which redraws status, roster, colour grid, visibility, focus and keyboard
 * navigation from the session's current values. RefreshSessions rebuilds the LAN list and clears
 * any selection. The joining and leaving flags stop a second Join or Leave from starting while one
 * is still awaited. OnDestroy removes exactly the handlers Start added.
 */
using System.Collections.Generic;
using System.Linq;
using FeatherInject = Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection.InjectAttribute;
using FeatherExtensions = Mosaic.Feather.Runtime.DependencyInjection.Extensions.ObjectExtensions;
using Menu;
using Player;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Menu
{

public sealed class MenuView : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField username;

    /// <summary>
    /// Values serialized under the name roomCode still load into this field.
    /// </summary>
    [FormerlySerializedAs("roomCode")]
    [SerializeField]
    private TMP_InputField address;

    [SerializeField]
    private Button soloButton;

    [SerializeField]
    private Button hostButton;

    [SerializeField]
    private Button refreshButton;

    [SerializeField]
    private Button joinButton;

    [SerializeField]
    private Button startButton;

    [SerializeField]
    private Button leaveButton;

    [SerializeField]
    private RectTransform sessionsContent;

    [SerializeField]
    private Button sessionButtonPrefab;

    [SerializeField]
    private TMP_Text status;

    /// <summary>
    /// Parallel to rosterColorChips, rosterNames and rosterColorNames by roster index; the other
    /// three may be shorter or hold empty slots, which RefreshRoster checks for each index.
    /// </summary>
    [SerializeField]
    private GameObject[] rosterRows;

    [SerializeField]
    private UnityEngine.UI.Image[] rosterColorChips;

    [SerializeField]
    private TMP_Text[] rosterNames;

    [SerializeField]
    private TMP_Text[] rosterColorNames;

    [SerializeField]
    private TMP_Text usernameValidation;

    /// <summary>
    /// Button index i stands for (PlayerColorId)i, both when wiring clicks in Start and when
    /// drawing in RefreshColors.
    /// </summary>
    [SerializeField]
    private Button[] colorButtons;

    [SerializeField]
    private TMP_Text colorName;

    [SerializeField]
    private TMP_Text colorValidation;

    [SerializeField]
    private Button playerRoleButton;

    [SerializeField]
    private Button spectatorRoleButton;

    [SerializeField]
    private TMP_Text roleValue;

    [SerializeField]
    private GameObject offlineContent;

    [SerializeField]
    private GameObject lobbyContent;

    [FeatherInject]
    private GameSession session;

    /// <summary>
    /// Buttons instantiated by RefreshSessions and owned by this view; every rebuild destroys them
    /// all.
    /// </summary>
    private readonly List<Button> sessionButtons = new List<Button>();
    /// <summary>
    /// Cleared on every list rebuild; Join uses it only while the address text still equals its
    /// endpoint.
    /// </summary>
    private LanSessionInfo? selectedSession;
    /// <summary>
    /// Re-entry guards for the async Join and Leave; Refresh turns them into the buttons'
    /// interactable state.
    /// </summary>
    private bool joining;
    private bool leaving;

    /// <summary>
    /// The cursor is unlocked before injection so the pointer is usable even if Start later finds
    /// no session.
    /// </summary>
    private void Awake()
    {
        ShowCursor();
        FeatherExtensions.Inject(this);
    }

    private void OnEnable()
    {
        ShowCursor();
    }

    /// <summary>
    /// The cursor is also restored on regaining focus, so the pointer stays usable for the menu
    /// after anything else locked or hid it.
    /// </summary>
    private void OnApplicationFocus(bool focused)
    {
        if (focused)
        {
            ShowCursor();
        }
    }

    private static void ShowCursor()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void Start()
    {
        // With no session nothing is wired or subscribed, and OnDestroy makes the same check
        // before unsubscribing.
        if (!session)
        {
            status.text = "Game session is unavailable.";
            return;
        }

        username.characterLimit = 20;
        username.lineType = TMP_InputField.LineType.SingleLine;
        username.contentType = TMP_InputField.ContentType.Standard;
        username.text = session.Username;
        username.onEndEdit.AddListener(OnUsernameEndEdit);
        username.onValueChanged.AddListener(ValidateUsername);
        soloButton.onClick.AddListener(PlaySolo);
        hostButton.onClick.AddListener(Host);
        refreshButton?.onClick.AddListener(RefreshLan);
        joinButton.onClick.AddListener(Join);
        startButton.onClick.AddListener(StartGame);
        leaveButton.onClick.AddListener(Leave);
        playerRoleButton?.onClick.AddListener(() => SelectRole(SessionRole.Player));
        spectatorRoleButton?.onClick.AddListener(() => SelectRole(SessionRole.Spectator));
        if (colorButtons != null)
        {
            for (var i = 0; i < colorButtons.Length; i++)
            {
                // The cast is declared inside the loop so each lambda captures its own colour
                // rather than the final value of i.
                var color = (PlayerColorId)i;
                colorButtons[i]?.onClick.AddListener(() => SelectColor(color));
            }
        }

        session.StateChanged += OnStateChanged;
        session.RosterChanged += Refresh;
        session.LanSessionsChanged += RefreshSessions;
        session.ConnectionFailed += ShowError;
        session.SessionClosed += ShowError;
        session.ColorSelectionFailed += ShowColorError;

        // Both redraws run once here because the events only fire on later changes.
        Refresh();
        RefreshSessions();
    }

    private void OnDestroy()
    {
        if (!session) return;

        session.StateChanged -= OnStateChanged;
        session.RosterChanged -= Refresh;
        session.LanSessionsChanged -= RefreshSessions;
        session.ConnectionFailed -= ShowError;
        session.SessionClosed -= ShowError;
        session.ColorSelectionFailed -= ShowColorError;
    }

    /// <summary>
    /// Shared gate for actions that need a valid name; on success the field is rewritten with
    /// session.Username, so it shows the session's normalized form.
    /// </summary>
    private bool SaveUsername(string value)
    {
        if (!session.SetUsername(value, out var message))
        {
            if (usernameValidation) usernameValidation.text = message;
            return false;
        }

        username.text = session.Username;
        if (usernameValidation) usernameValidation.text = string.Empty;
        return true;
    }

    private void OnUsernameEndEdit(string value)
    {
        SaveUsername(value);
    }

    /// <summary>
    /// Runs on every keystroke and only reports the message; nothing is saved until end of edit or
    /// an action button.
    /// </summary>
    private void ValidateUsername(string value)
    {
        if (!usernameValidation) return;
        usernameValidation.text = SessionRules.TryNormalizeUsername(value, out _, out var message)
            ? string.Empty
            : message;
    }

    /// <summary>
    /// async void: an invalid username stops the call before the session is touched.
    /// </summary>
    private async void PlaySolo()
    {
        if (!SaveUsername(username.text)) return;
        await session.PlaySoloAsync();
    }

    private async void Host()
    {
        if (!SaveUsername(username.text)) return;
        await session.HostLanAsync();
    }

    private async void RefreshLan()
    {
        await session.RefreshLanSessionsAsync();
    }

    private async void Join()
    {
        // The early Refresh disables the join button while the attempt is awaited.
        if (joining || !SaveUsername(username.text)) return;

        joining = true;
        Refresh();
        try
        {
            // A listed session is joined only if its endpoint is still in the field; once the text
            // is edited, the typed address is parsed instead.
            if (selectedSession is { } selected && address.text == selected.Endpoint)
            {
                await session.JoinLanAsync(selected);
                return;
            }

            if (!SessionRules.TryParseEndpoint(address.text, out var ip, out var port, out var error))
            {
                ShowError(error);
                return;
            }

            await session.JoinLanAsync(ip, port);
        }
        finally
        {
            // The finally block also runs after the early returns above; `this` tests whether the
            // Unity object was destroyed during the await.
            joining = false;
            if (this) joinButton.interactable = true;
        }
    }

    private async void StartGame()
    {
        await session.StartGameAsync();
    }

    private async void Leave()
    {
        if (leaving) return;
        leaving = true;
        Refresh();
        try
        {
            await session.LeaveAsync();
        }
        finally
        {
            leaving = false;
            // Redrawn after the await so the leave button is enabled again and the state after
            // leaving is shown.
            if (this) Refresh();
        }
    }

    private void OnStateChanged(SessionState _)
    {
        Refresh();
    }

    private void ShowError(string value)
    {
        status.text = value;
    }

    /// <summary>
    /// Also redraws so button locks and the selected colour match the roster after a rejected
    /// choice.
    /// </summary>
    private void ShowColorError(string value)
    {
        if (colorValidation) colorValidation.text = value;
        Refresh();
    }

    private void SelectColor(PlayerColorId color)
    {
        if (!session.SetPreferredColor(color, out var message))
        {
            ShowColorError(message);
            return;
        }

        if (colorValidation) colorValidation.text = string.Empty;
        Refresh();
    }

    private void SelectRole(SessionRole role)
    {
        if (!session.SetPreferredJoinRole(role, out var message)) { ShowError(message); return; }
        Refresh();
        // The LAN list is rebuilt because each row's interactable state depends on free slots for
        // the chosen role; this also clears selectedSession.
        RefreshSessions();
    }

    private void Refresh()
    {
        // Lobby text depends on the mode; every other state shows the enum name.
        status.text = session.State switch
        {
            SessionState.Lobby when session.Mode == SessionMode.LanHost => "LAN lobby",
            SessionState.Lobby when session.Mode == SessionMode.LanClient => "Connected to LAN host",
            _ => session.State.ToString()
        };
        RefreshRoster();
        // Start appears only for the host in the lobby; name and role stay editable only while
        // offline.
        startButton.gameObject.SetActive(session.IsHost && session.State == SessionState.Lobby);
        leaveButton.gameObject.SetActive(session.State != SessionState.Offline);
        username.interactable = session.State == SessionState.Offline;
        if (playerRoleButton) playerRoleButton.interactable = session.State == SessionState.Offline;
        if (spectatorRoleButton) spectatorRoleButton.interactable = session.State == SessionState.Offline;
        if (roleValue) roleValue.text = session.PreferredJoinRole == SessionRole.Player ? "Joining as Player" : "Joining as Spectator";
        joinButton.interactable = !joining;
        leaveButton.interactable = !leaving;
        if (offlineContent) offlineContent.SetActive(session.State == SessionState.Offline);
        if (lobbyContent) lobbyContent.SetActive(session.State != SessionState.Offline);
        RefreshColors();
        // Focus is kept if the selected object is still visible; otherwise it moves to the name
        // field offline, then Start, then Leave.
        var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        if (selected && selected.activeInHierarchy) return;
        if (session.State == SessionState.Offline)
            username.Select();
        else if (startButton.gameObject.activeInHierarchy)
            startButton.Select();
        else if (leaveButton.gameObject.activeInHierarchy)
            leaveButton.Select();
    }

    /// <summary>
    /// Rows past the roster count are hidden; roster entries beyond the row count are not shown.
    /// </summary>
    private void RefreshRoster()
    {
        if (rosterRows == null) return;
        var roster = session.Roster;
        for (var i = 0; i < rosterRows.Length; i++)
        {
            var active = i < roster.Count;
            if (rosterRows[i]) rosterRows[i].SetActive(active);
            if (!active) continue;
            var player = roster[i];
            if (rosterColorChips != null && i < rosterColorChips.Length && rosterColorChips[i])
                rosterColorChips[i].color = player.Role == SessionRole.Player ? PlayerColorPalette.GetColor(player.ColorId) : (Color)new Color32(190, 181, 166, 255);
            if (rosterNames != null && i < rosterNames.Length && rosterNames[i])
                rosterNames[i].text = player.IsHost ? player.Username + "  [Host]" : player.Role == SessionRole.Spectator ? player.Username + "  [Spectator]" : player.Username;
            if (rosterColorNames != null && i < rosterColorNames.Length && rosterColorNames[i])
                rosterColorNames[i].text = player.Role == SessionRole.Player ? PlayerColorPalette.GetName(player.ColorId) : "Observer";
        }
    }

    private void RefreshColors()
    {
        if (colorButtons == null) return;
        // Outside Offline the local roster entry's colour wins, falling back to the preference
        // when there is no local player.
        var selected = session.State == SessionState.Offline
            ? session.PreferredColor
            : session.LocalPlayer?.ColorId ?? session.PreferredColor;
        // Colours can be changed offline, unless preferring to join as a spectator, or in the
        // lobby as a player.
        var editable = session.State == SessionState.Offline
            || (session.State == SessionState.Lobby
                && session.LocalPlayer?.Role == SessionRole.Player);
        if (session.State == SessionState.Offline && session.PreferredJoinRole == SessionRole.Spectator)
            editable = false;
        // Bounded by both button count and palette size, so extra buttons are left untouched.
        for (var i = 0; i < colorButtons.Length && i < PlayerColorPalette.Count; i++)
        {
            var button = colorButtons[i];
            if (!button) continue;
            var color = (PlayerColorId)i;
            // A colour is locked only when another player holds it, so the local player's own
            // colour stays clickable.
            var taken = session.Roster.Any(player => !player.IsLocal && player.ColorId == color);
            button.interactable = editable && !taken;
            button.image.color = PlayerColorPalette.GetColor(color);
            SetChildActive(button.transform, "Check", color == selected);
            SetChildActive(button.transform, "Lock", taken);
            if (button.TryGetComponent<Outline>(out var outline)) outline.enabled = color == selected;
        }
        if (colorName) colorName.text = "Selected: " + PlayerColorPalette.GetName(selected);
        // Runs after interactable is set above, because FindAvailableColorButton skips
        // non-interactable buttons.
        ConfigureColorNavigation();
    }

    private void ConfigureColorNavigation()
    {
        if (colorButtons == null || colorButtons.Length == 0) return;
        // Down from any colour leads to Solo offline, otherwise Start if shown, else Leave.
        var actionButton = session.State == SessionState.Offline ? soloButton : startButton.gameObject.activeInHierarchy ? startButton : leaveButton;
        var usernameNavigation = username.navigation;
        usernameNavigation.mode = Navigation.Mode.Explicit;
        usernameNavigation.selectOnDown = playerRoleButton ? playerRoleButton : colorButtons[0];
        username.navigation = usernameNavigation;

        if (playerRoleButton && spectatorRoleButton)
        {
            var playerNavigation = playerRoleButton.navigation;
            playerNavigation.mode = Navigation.Mode.Explicit;
            playerNavigation.selectOnUp = username;
            playerNavigation.selectOnRight = spectatorRoleButton;
            playerNavigation.selectOnDown = colorButtons[0];
            playerRoleButton.navigation = playerNavigation;

            var spectatorNavigation = spectatorRoleButton.navigation;
            spectatorNavigation.mode = Navigation.Mode.Explicit;
            spectatorNavigation.selectOnUp = username;
            spectatorNavigation.selectOnLeft = playerRoleButton;
            spectatorNavigation.selectOnDown = colorButtons[0];
            spectatorRoleButton.navigation = spectatorNavigation;
        }

        for (var i = 0; i < colorButtons.Length; i++)
        {
            if (!colorButtons[i]) continue;
            var navigation = colorButtons[i].navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnLeft = FindAvailableColorButton(i, -1);
            navigation.selectOnRight = FindAvailableColorButton(i, 1);
            // Up from colours goes to the spectator button when that role is preferred, else the
            // player role button, else the name field.
            navigation.selectOnUp = session.PreferredJoinRole == SessionRole.Spectator && spectatorRoleButton ? spectatorRoleButton : playerRoleButton ? playerRoleButton : username;
            navigation.selectOnDown = actionButton;
            colorButtons[i].navigation = navigation;
        }
    }

    /// <summary>
    /// Wraps around in the given direction to the nearest interactable button. With 5 buttons,
    /// start 0 and direction -1, step 1 gives (0 - 1 + 5) % 5 = 4. Adding Length keeps the sum
    /// non-negative. The last step lands on start itself, and start is also returned if nothing
    /// else is interactable.
    /// </summary>
    private Button FindAvailableColorButton(int start, int direction)
    {
        for (var step = 1; step <= colorButtons.Length; step++)
        {
            var next = (start + direction * step + colorButtons.Length) % colorButtons.Length;
            if (colorButtons[next] && colorButtons[next].interactable) return colorButtons[next];
        }
        return colorButtons[start];
    }

    private static void SetChildActive(Transform parent, string childName, bool active)
    {
        var child = parent.Find(childName);
        // A missing child is ignored, and SetActive is called only when the state differs.
        if (child && child.gameObject.activeSelf != active) child.gameObject.SetActive(active);
    }

    private void RefreshSessions()
    {
        if (!sessionsContent || !sessionButtonPrefab) return;
        foreach (var button in sessionButtons) Destroy(button.gameObject);
        sessionButtons.Clear();
        selectedSession = null;
        foreach (var lanSession in session.LanSessions)
        {
            var button = Instantiate(sessionButtonPrefab, sessionsContent);
            button.gameObject.SetActive(true);
            var label = button.GetComponentInChildren<TMP_Text>();
            if (label)
                label.text = $"{lanSession.HostUsername}  P {lanSession.PlayerCount}/{lanSession.MaxPlayers}  " +
                    $"S {lanSession.SpectatorCount}/{lanSession.MaxSpectators}  {lanSession.Endpoint}";
            // Joinable sessions are enabled only with room for the preferred role. For example,
            // players 4/4 with spectators 1/2 is disabled when joining as Player but enabled as
            // Spectator.
            button.interactable = lanSession.IsJoinable && (session.PreferredJoinRole == SessionRole.Player ? lanSession.PlayerCount < lanSession.MaxPlayers : lanSession.SpectatorCount < lanSession.MaxSpectators);
            button.onClick.AddListener(() => SelectSession(lanSession));
            sessionButtons.Add(button);
        }
    }

    /// <summary>
    /// Filling the address field is what lets Join match this selection by endpoint.
    /// </summary>
    private void SelectSession(LanSessionInfo value)
    {
        selectedSession = value;
        address.text = value.Endpoint;
    }
}
}
