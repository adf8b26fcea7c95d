using RalvoLio.Windows.Api;
using RalvoLio.Windows.Realtime;
using RalvoLio.Windows.Services;

namespace RalvoLio.Windows.UI;

/// <summary>
/// The station window. Shown near the tray as a borderless popup that hides when it loses focus
/// (unless kept open or on top), or as a normal window. RebuildUi shows the view that AppState
/// calls for: the welcome step, the sign-in step, or the station.
/// </summary>
public sealed partial class PopupForm : Form
{
    private readonly Func<ApiClient?> _apiProvider;
    private readonly AppState _state;
    private readonly LocalSettings _settings;
    private readonly Func<SetupQrPrewarmer?> _qrPrewarmerProvider;
    private readonly VerticalScrollPanel _content = new() { Dock = DockStyle.Fill };
    private ContextMenuStrip? _desktopMenu;
    private bool _windowMode;
    private bool _showUnlinkedNotice;
    private RealtimeConnectionState _connection = RealtimeConnectionState.Connecting;
    private bool _subscriptionLapsed;
    private (View View, bool Settings) _shownView;

    public PopupForm(Func<ApiClient?> apiProvider, AppState state, LocalSettings settings,
        Func<SetupQrPrewarmer?> qrPrewarmerProvider)
    {
        _apiProvider = apiProvider;
        _state = state;
        _settings = settings;
        _qrPrewarmerProvider = qrPrewarmerProvider;
        Text = "RalvoLio";
        Icon = AppIcon.Shared;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Background;
        Font = Theme.BodyFont;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        ClientSize = this.Sz(380, 560);
        _content.Padding = this.Pad(16, 12, 16, 12);
        Controls.Add(_content);
        ApplyChrome();
        _signInTimer.Tick += (_, _) => TickSignIn();
        _signInTimer.Start();
    }

    public event Action? QuitRequested;
    public event Action<PairRedeemResponse>? Paired;
    public event Action? WorkstationRoomChanged;
    public event Action? UnpairRequested;

    /// <summary>Checks for updates and returns the text to show in the settings pane.</summary>
    public Func<Task<string>>? CheckForUpdatesHandler { get; set; }

    /// <summary>A normal window (title bar, taskbar) instead of the popup near the tray.</summary>
    public bool WindowMode
    {
        get => _windowMode;
        set { _windowMode = value; ApplyChrome(); }
    }

    /// <summary>While set, losing focus does not hide the popup.</summary>
    public bool KeepOpen { get; set; }

    private string? _announcedUpdateVersion;
    public string? AnnouncedUpdateVersion
    {
        get => _announcedUpdateVersion;
        set
        {
            if (_announcedUpdateVersion == value) return;
            _announcedUpdateVersion = value;
            if (Visible) RebuildUi();
        }
    }

    public void ShowNearTray()
    {
        RebuildUi();
        if (!WindowMode)
        {
            // Bottom-right of the work area, where the notification area sits.
            var area = Screen.PrimaryScreen!.WorkingArea;
            Location = new Point(area.Right - Width - this.S(12), area.Bottom - Height - this.S(12));
        }
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    public void SetWindowMode(bool asWindow)
    {
        _settings.OpenAsWindow = asWindow;
        _settings.Save();
        // The border change recreates the form's handle; Mono then leaves the old child windows on
        // screen, so the view sits outside the form meanwhile.
        Controls.Remove(_content);
        WindowMode = asWindow;
        Controls.Add(_content);
        if (Visible) ShowNearTray();
    }

    public void SetKeepOnTop(bool keepOnTop)
    {
        _settings.KeepOnTop = keepOnTop;
        _settings.Save();
        TopMost = keepOnTop;
        KeepOpen = keepOnTop;
        if (keepOnTop) ShowNearTray();
    }

    /// <summary>The tray's menu, also offered on a right click inside the window.</summary>
    public void SetDesktopMenu(ContextMenuStrip menu)
    {
        _desktopMenu = menu;
        ContextMenuStrip = menu;
    }

    public void SetConnectionState(RealtimeConnectionState state)
    {
        if (_connection == state) return;
        _connection = state;
        if (Visible) RebuildUi();
    }

    public void SetSubscriptionLapsed(bool lapsed)
    {
        if (_subscriptionLapsed == lapsed) return;
        _subscriptionLapsed = lapsed;
        if (Visible) RebuildUi();
    }

    /// <summary>The welcome step says once that this computer was unlinked.</summary>
    public void ShowUnlinkedNotice() => _showUnlinkedNotice = true;

    public void RebuildUi()
    {
        if (IsDisposed) return;
        SuspendLayout();
        _content.SuspendLayout();
        // Read before the view is cleared, which scrolls it back to the top. (Mono's AutoScrollPosition
        // also counts the padding, so the scroll bar's value is read.)
        var scroll = _content.VerticalScroll.Value;
        BackColor = Theme.Background;
        var old = _content.Controls.Cast<Control>().ToList();
        _content.Controls.Clear();
        foreach (var control in old) control.Dispose();
        var view = _state.Pairing == null ? View.Welcome : _state.NeedsSignIn ? View.SignIn : View.Station;
        // The settings pane stays open across rebuilds, but only over the station.
        if (view != View.Station) _settingsOpen = false;
        // The unlinked notice lasts until the welcome step is left; a sign-in code only while it is shown.
        if (view != View.Welcome) _showUnlinkedNotice = false;
        if (view != View.SignIn) DropSignInTicket();
        _view = view;
        CrashReporter.Instance.Screen = _settingsOpen ? "settings"
            : view == View.Welcome ? "onboarding" : view == View.SignIn ? "pairing" : "queue";
        if (_settingsOpen) BuildSettings();
        else if (view == View.Welcome) BuildWelcome();
        else if (view == View.SignIn) BuildSignIn();
        else BuildStation();
        _content.ResumeLayout(true);
        ResumeLayout(true);
        // The same view keeps its scroll position across rebuilds; another view starts at the top.
        if (_shownView == (view, _settingsOpen)) _content.AutoScrollPosition = new Point(0, scroll);
        _shownView = (view, _settingsOpen);
    }

    private void ApplyChrome()
    {
        FormBorderStyle = _windowMode ? FormBorderStyle.Sizable : FormBorderStyle.None;
        ShowInTaskbar = _windowMode;
        TopMost = _settings.KeepOnTop;
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // A popup goes away when focus leaves it, unless it is pinned or is a window.
        if (!WindowMode && !KeepOpen && !_settings.KeepOnTop && !ContainsFocusedDialog()) Hide();
    }

    private bool ContainsFocusedDialog() => OwnedForms.Any(f => f.Visible);

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window only hides it; Quit ends the app.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    /// <summary>Adds a control below the ones already in the view.</summary>
    private T Add<T>(T control) where T : Control
    {
        control.Dock = DockStyle.Top;
        _content.Controls.Add(control);
        _content.Controls.SetChildIndex(control, 0);
        return control;
    }

    /// <summary>
    /// The room this station stands in: a room computer's own room, on a member's computer the room
    /// picked in the compose card, or in shared mode the room the signed-in member confirmed (these two
    /// while still active); otherwise null.
    /// </summary>
    private string? CurrentRoomId()
    {
        if (_state.IsRoomMode) return _state.Pairing?.RoomId;
        if (_state.IsMemberMode) return _state.ActiveRooms().Any(r => r.Id == _composeRoomId) ? _composeRoomId : null;
        if (!_state.IsSharedMode) return null;
        return _settings.ConfirmedFlexibleRoom(_state.SignedInMemberId, _state.ActiveRooms().Select(r => r.Id));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _signInTimer.Dispose();
            _ticketImage?.Dispose();
        }
        base.Dispose(disposing);
    }

    // The views are in PopupForm.Views.cs, the queue tabs and compose card in their own files.
}
