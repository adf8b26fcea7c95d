/*
 * Runs the station as a Windows tray application: it builds the tray icon and its menu, owns the
 * popup, and ties the realtime connection, the HTTP API client, crash reporting, QR prewarming and
 * the updater to one shared AppState. Credentials, either loaded at start or produced by pairing,
 * create an API client and start the realtime connection. Realtime events then update AppState,
 * raise toasts and refresh the tray badge. Pairing, unpairing, revocation, office changes, quit
 * and disposal advance a session generation counter, so callbacks captured under an older
 * generation see a mismatch and do nothing. UI work triggered from other threads is posted through
 * the synchronization context captured at construction.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using RalvoLio.Windows.Api;
using RalvoLio.Windows.Realtime;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;

namespace RalvoLio.Windows;

/// <summary>
/// The message loop runs under this context until QuitCore calls ExitThread, so the tray icon, not
/// a main form, decides the application's lifetime.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// One AppState is shared with the popup and the About form, and its Changed event drives the
    /// tray badge and tooltip.
    /// </summary>
    private readonly AppState _state = new();
    private readonly RealtimeClient _realtime = new();
    private readonly BleBeaconService _ble = new();
    private readonly ToastService _toasts;
    private readonly PopupForm _popup;
    /// <summary>
    /// Null while unpaired and briefly during teardown. Background work copies it to a local and
    /// later compares that copy with ReferenceEquals to detect that pairing, unpairing or an office
    /// change replaced it.
    /// </summary>
    private ApiClient? _api;
    /// <summary>
    /// Captured once so OnUi can post back to the thread that built the context. If that thread has
    /// no synchronization context yet, a Windows Forms one is created.
    /// </summary>
    private readonly SynchronizationContext _uiContext;
    private readonly LocalSettings _settings;
    // A left click immediately followed by a double click should open the
    // station once and leave it open.  Winning the single-click race would
    // create a redundant second open-and-close cycle.
    private readonly System.Windows.Forms.Timer _leftClickOpenTimer;
    private readonly UpdateService _updates;
    /// <summary>
    /// Holds 1 while a login-scope sign-out request is running, so repeated snapshots start at most
    /// one DeviceSignOutAsync at a time.
    /// </summary>
    private int _loginScopeSignOutInFlight;
    /// <summary>
    /// Created lazily by StartQrPrewarm while unpaired. It is disposed and set to null when pairing
    /// is applied and on quit.
    /// </summary>
    private SetupQrPrewarmer? _qrPrewarmer;

    // Invalidates all callbacks from the previous local state. This closes the
    // window between task cancellation and token/client disposal.
    private long _sessionGeneration;
    /// <summary>
    /// Returns the new generation, so a caller can keep it and later recognise callbacks that
    /// belong to its own session.
    /// </summary>
    private long AdvanceSession() => Interlocked.Increment(ref _sessionGeneration);
    private bool IsCurrentSession(long generation) => Interlocked.Read(ref _sessionGeneration) == generation;

    /// <summary>
    /// MinValue lets the first unauthorized refusal always pass the 10 s throttle in
    /// RevalidateToken.
    /// </summary>
    private DateTime _lastRevalidate = DateTime.MinValue;

    /// <summary>
    /// Order matters here. The menu is built before the tray icon that uses it, realtime handlers
    /// are wired before LoadPairingAndConnect can start the connection, and KeepOpen is set before
    /// the idle handler shows the popup.
    /// </summary>
    public TrayApplicationContext(LocalSettings settings, bool openOnLaunch = false,
        UpdateService? updates = null)
    {
        _settings = settings;
        _updates = updates ?? new UpdateService();
        _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        // Toasts and the popup receive getters rather than the client itself, so they always see
        // whichever _api is current after a pairing swap or an unpair.
        _toasts = new ToastService(() => _api);
        _popup = new PopupForm(() => _api, _state, settings, () => _qrPrewarmer)
        {
            WindowMode = settings.OpenAsWindow,
        };
        _popup.QuitRequested += Quit;
        _popup.Paired += (result) => ApplyPairing(result);
        _popup.WorkstationRoomChanged += OnStateChanged;
        _popup.UnpairRequested += UnpairDevice;
        _popup.CheckForUpdatesHandler = CheckForUpdatesForPaneAsync;
        _popup.VisibleChanged += (_, _) =>
        {
            // Never swap the running build out from under an open station.
            if (!_popup.Visible) TryApplyReadyUpdate();
        };

        var menu = new ContextMenuStrip();
        // 125 ms is the delay during which a following click can still stop the pending
        // single-click open.
        _leftClickOpenTimer = new System.Windows.Forms.Timer { Interval = 125 };
        _leftClickOpenTimer.Tick += (_, _) =>
        {
            _leftClickOpenTimer.Stop();
            _popup.ShowNearTray();
        };

        void OpenFromTray()
        {
            // The menu is closed first and the open is posted, so the menu finishes closing before
            // the popup appears.
            menu.Close(ToolStripDropDownCloseReason.ItemClicked);
            OnUi(_popup.ShowNearTray);
        }

        menu.Items.Add(Strings.Tray_Open, null, (_, _) => OpenFromTray());
        menu.Items.Add(new ToolStripSeparator());
        var windowModeItem = new ToolStripMenuItem(Strings.Menu_WindowMode);
        windowModeItem.Click += (_, _) =>
        {
            bool asWindow = !_settings.OpenAsWindow;
            // See SetWindowMode for why the menu is closed asynchronously.
            menu.Close(ToolStripDropDownCloseReason.ItemClicked);
            OnUi(() => _popup.SetWindowMode(asWindow));
        };
        menu.Items.Add(windowModeItem);

        var keepOnTopItem = new ToolStripMenuItem(Strings.Menu_KeepOnTop);
        // Toggles from the stored setting at click time, without closing the menu first.
        keepOnTopItem.Click += (_, _) => _popup.SetKeepOnTop(!_settings.KeepOnTop);
        menu.Items.Add(keepOnTopItem);

        var startupItem = new ToolStripMenuItem(Strings.Settings_StartWithWindows);
        startupItem.Click += (_, _) => StartupService.SetEnabled(!StartupService.IsEnabled());
        menu.Items.Add(startupItem);

        var checkUpdatesItem = new ToolStripMenuItem(Strings.Update_CheckForUpdates);
        // The awaited check keeps the click handler responsive while UpdateService works.
        checkUpdatesItem.Click += async (_, _) => await CheckForUpdatesAsync(checkUpdatesItem);
        menu.Items.Add(checkUpdatesItem);

        var aboutItem = new ToolStripMenuItem(Strings.Menu_About);
        aboutItem.Click += (_, _) =>
        {
            // Closing the menu is asynchronous and may still be restoring the
            // owner window.
            menu.Close(ToolStripDropDownCloseReason.ItemClicked);
            OnUi(() =>
            {
                using var about = new AboutForm(_state);
                about.ShowDialog();
            });
        };
        menu.Items.Add(aboutItem);

        var pairingSeparator = new ToolStripSeparator();
        menu.Items.Add(pairingSeparator);

        var pairItem = new ToolStripMenuItem(Strings.Tray_SetupPair);
        pairItem.Click += (_, _) => ShowPairDialog();
        menu.Items.Add(pairItem);

        var unpairItem = new ToolStripMenuItem(Strings.Tray_Unpair);
        unpairItem.Click += (_, _) => UnpairDevice();
        menu.Items.Add(unpairItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Strings.Tray_Quit, null, (_, _) => Quit());
        // Check marks and visibility are recomputed each time the menu opens, so changes made from
        // the popup or elsewhere show up without any extra syncing.
        menu.Opening += (_, _) =>
        {
            windowModeItem.Checked = _settings.OpenAsWindow;
            keepOnTopItem.Checked = _settings.KeepOnTop;
            startupItem.Checked = StartupService.IsEnabled();
            pairItem.Visible = _state.ShowTrayPair;
            unpairItem.Visible = _state.ShowTrayUnpair;
            // Available is read instead of Visible: Visible reports false while the menu itself is
            // not shown yet, whereas Available returns the value just assigned.
            pairingSeparator.Visible = pairItem.Available || unpairItem.Available;
        };
        // The same menu is handed to the popup, so both entry points show one set of items.
        _popup.SetDesktopMenu(menu);

        _trayIcon = new NotifyIcon
        {
            Icon = TrayIconFactory.Get(0),
            Text = "RalvoLio",
            Visible = true,
            ContextMenuStrip = menu,
        };

        // ContextMenuStrip owns the right-click menu. A left click closes the
        // menu first; the short timer delay lets a double click cancel the
        // single-click open before anything flickers.
        _trayIcon.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;

            // Stop followed by Start restarts the 125 ms countdown, so several quick releases
            // collapse into one ShowNearTray call.
            menu.Close(ToolStripDropDownCloseReason.AppClicked);
            _leftClickOpenTimer.Stop();
            _leftClickOpenTimer.Start();
        };

        WireRealtime();
        // Changed can fire on realtime threads, so the tray refresh is always posted to the UI
        // thread.
        _state.Changed += () => OnUi(OnStateChanged);
        // SystemEvents is static and would keep this object reachable, which is why QuitCore
        // unsubscribes both handlers.
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        SystemEvents.SessionEnding += OnSessionEnding;
        // Runs after WireRealtime, so a connection started here already has every handler
        // attached.
        LoadPairingAndConnect();
        AskAboutPreviousCrash();

        // Update readiness is an asynchronous post from the updater's worker
        // thread. Re-enter the station's UI context before asking Velopack to
        // close the app and apply the prepared release.
        _updates.UpdateReady += () => OnUi(TryApplyReadyUpdate);
        _updates.Start();

        // A pinned (keep-on-top) window belongs on your screen however you
        // started the app, since a tray-only launch leaves nowhere to click.
        _popup.KeepOpen = openOnLaunch || settings.KeepOnTop;
        // Deferred to the first Idle so the popup is shown only once the message loop is running.
        if (openOnLaunch || settings.OpenAsWindow) Application.Idle += OpenOnFirstIdle;
    }

    /// <summary>
    /// Post is asynchronous even on the UI thread, so the action always runs after the current
    /// handler returns.
    /// </summary>
    private void OnUi(Action action) => _uiContext.Post(_ => action(), null);

    /// <summary>
    /// Requires both the stored config and the token. If either is missing, the station is treated
    /// as unpaired.
    /// </summary>
    private void LoadPairingAndConnect()
    {
        var config = TokenStore.LoadConfig();
        var token = TokenStore.LoadToken();
        if (config == null || token == null)
        {
            // Advancing the generation invalidates callbacks from any earlier client, and clearing
            // the sender stops queued crash reports from being sent without a device client.
            AdvanceSession();
            CrashReporter.Instance.Sender = null;
            // Make sure a stale SignalR task cannot reconnect after Unpair or
            // startup discovered missing credentials.
            _realtime.Stop();
            _api?.Dispose();
            _api = null;
            _state.Pairing = null;
            _trayIcon.Text = Strings.Tray_StatusNotPaired;
            StartQrPrewarm();
            return;
        }

        _state.Pairing = config;
        // The generation is advanced before NewDeviceClient, so the new client captures the new
        // value.
        AdvanceSession();
        _api = NewDeviceClient(config.BaseUrl, token);
        // Crash reports queued while the station was offline are sent now.
        CrashReporter.Instance.FlushQueueAsync();
        _realtime.Start(config.BaseUrl, token);
    }

    /// <summary>
    /// Estimates boot time as the current UTC time minus uptime. For example, 12:00:00 with
    /// 3,600,000 ms of uptime gives 11:00:00. Two readings can differ slightly because the two
    /// clocks are sampled separately.
    /// </summary>
    private static DateTime CurrentBootUtc() => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Records the boot time and Windows login session at which a member signed in, so later
    /// snapshots can tell whether that sign-in belongs to the current logon.
    /// </summary>
    private void RecordSignInScope()
    {
        _settings.SignInBootUtc = CurrentBootUtc();
        _settings.SignInLoginSessionId = LoginSessionIdentifier.Current();
        _settings.Save();
    }
    /// <summary>
    /// Always ends the flexible room session. The settings are saved only when a scope was stored,
    /// which avoids a write on every snapshot that changes nothing.
    /// </summary>
    private void ClearSignInScope()
    {
        _settings.EndFlexibleRoomSession();
        if (_settings.SignInBootUtc == null && _settings.SignInLoginSessionId == null) return;
        _settings.SignInBootUtc = null;
        _settings.SignInLoginSessionId = null;
        _settings.Save();
    }

    /// <summary>
    /// Drops a member sign-in that the server reports but that was recorded under a different boot
    /// or login session. The device object is cleared locally and a sign-out is sent in the
    /// background. Callers run this before the device reaches AppState.
    /// </summary>
    private void EnforceLoginScopedSignIn(Device device)
    {
        // Room devices must keep their room credential.
        if (device.MemberId != null) { ClearSignInScope(); return; }
        // No signed-in member means there is no scope left to keep.
        if (device.SignedInMemberId == null) { ClearSignInScope(); return; }
        if (StationSignInScope.Matches(_settings.SignInBootUtc, _settings.SignInLoginSessionId,
            CurrentBootUtc(), LoginSessionIdentifier.Current(), 120d)) return;
        // Clears the passed device object, so the ApplySnapshot or SetDevice call that follows
        // stores it as signed out.
        device.SignedInMemberId = null;
        ClearSignInScope();
        var api = _api;
        // Exchange returns the previous flag value: 0 means this call starts the request, 1 means
        // one is already running. The finally block resets the flag even when the request throws.
        if (api == null || Interlocked.Exchange(ref _loginScopeSignOutInFlight, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try { await api.DeviceSignOutAsync().ConfigureAwait(false); }
            catch { }
            finally { Interlocked.Exchange(ref _loginScopeSignOutInFlight, 0); }
        });
    }

    /// <summary>
    /// Runs on Windows logoff or shutdown. It signs the member out only when a sign-in or a stored
    /// scope exists, so the next logon does not inherit it.
    /// </summary>
    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        var api = _api;
        if (api == null || _state.Pairing == null) return;
        if (_state.SignedInMemberId == null &&
            _settings.SignInBootUtc == null && _settings.SignInLoginSessionId == null) return;
        // Cleared before the request, so the local scope is gone even if the network call times
        // out.
        ClearSignInScope();
        // Logoff gives only a short grace. Never wait for the network past it.
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // The token cancels the request after 2 s and Wait gives up after 2.5 s, so the
            // handler blocks for about 2.5 s at most. The Wait result and any exception are
            // ignored.
            Task.Run(() => api.DeviceSignOutAsync(cts.Token)).Wait(2500);
        }
        catch { }
    }

    private void Quit()
    {
        // Whatever TryPrepareApply returns, QuitCore still runs.
        _updates.TryPrepareApply(silentRestart: false);
        QuitCore();
    }

    private void PublishAnnouncedUpdate() => _popup.AnnouncedUpdateVersion = _updates.AnnouncedVersion;

    /// <summary>
    /// Runs when the popup hides and when the updater reports readiness. While the popup is visible
    /// it returns, and the next hide retries.
    /// </summary>
    private void TryApplyReadyUpdate()
    {
        if (_popup.Visible || !_updates.TryPrepareApply(silentRestart: true)) return;
        QuitCore();
    }

    private async Task CheckForUpdatesAsync(ToolStripMenuItem menuItem)
    {
        // Disabled during the check so repeated clicks cannot start overlapping checks. Text and
        // state are restored before the result dialog is shown.
        menuItem.Enabled = false;
        menuItem.Text = Strings.Update_Checking;
        var result = await _updates.CheckNowAsync();
        menuItem.Text = Strings.Update_CheckForUpdates;
        menuItem.Enabled = true;
        switch (result)
        {
            case UpdateService.CheckResult.UpToDate:
                MessageBox.Show(Strings.Update_UpToDate, Strings.Update_Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            case UpdateService.CheckResult.UpdateReady:
                if (MessageBox.Show(Strings.Update_ReadyRestart, Strings.Update_Title,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // QuitCore runs only when preparation succeeded. Otherwise the user sees a
                    // failure message and the app keeps running.
                    if (_updates.TryPrepareApply(silentRestart: true))
                        QuitCore();
                    else
                        MessageBox.Show(Strings.Update_CheckFailed, Strings.Update_Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Otherwise (Not now) it applies when the station is idle.
                break;
            case UpdateService.CheckResult.Rejected:
                MessageBox.Show(Strings.Update_Rejected, Strings.Update_Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
            case UpdateService.CheckResult.Unavailable:
                MessageBox.Show(Strings.Update_Unavailable, Strings.Update_Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            default:
                MessageBox.Show(Strings.Update_CheckFailed, Strings.Update_Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                break;
        }
    }

    /// <summary>
    /// Follows CheckForUpdatesAsync, but returns text for the popup's pane instead of showing it.
    /// Only the restart question still uses a message box. An empty string is returned when the app
    /// is quitting to apply the update.
    /// </summary>
    private async Task<string> CheckForUpdatesForPaneAsync()
    {
        var result = await _updates.CheckNowAsync();
        switch (result)
        {
            case UpdateService.CheckResult.UpToDate:
                return Strings.Update_UpToDate;
            case UpdateService.CheckResult.UpdateReady:
                if (MessageBox.Show(Strings.Update_ReadyRestart, Strings.Update_Title,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                    return Strings.Update_ReadyRestart;
                if (!_updates.TryPrepareApply(silentRestart: true))
                    return Strings.Update_CheckFailed;
                QuitCore();
                return "";
            case UpdateService.CheckResult.Rejected:
                return Strings.Update_Rejected;
            case UpdateService.CheckResult.Unavailable:
                return Strings.Update_Unavailable;
            default:
                return Strings.Update_CheckFailed;
        }
    }

    /// <summary>
    /// Shared shutdown path. The generation advances first so in-flight callbacks stop, the client
    /// reference is cleared before disposal, static SystemEvents handlers are removed, and
    /// ExitThread ends the message loop.
    /// </summary>
    private void QuitCore()
    {
        AdvanceSession();
        CrashReporter.Instance.Sender = null;
        var api = _api;
        _api = null;
        _leftClickOpenTimer.Stop();
        _leftClickOpenTimer.Dispose();
        _trayIcon.Visible = false;
        _realtime.Stop();
        api?.Dispose();
        _ble.Stop();
        StopQrPrewarm(dispose: true);
        _toasts.Dispose();
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        SystemEvents.SessionEnding -= OnSessionEnding;
        ExitThread();
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // This event can arrive on a worker thread, while freshly added native
        // form/menu controls must be created on the station's UI thread.
        if (e.Category != UserPreferenceCategory.General || !Theme.Refresh()) return;
        OnUi(() => _popup.RebuildUi());
    }

    /// <summary>
    /// Subscribes once to each realtime event. The handlers stay attached while the connection is
    /// stopped and restarted across sessions.
    /// </summary>
    private void WireRealtime()
    {
        _realtime.ConnectionChanged += (state) =>
        {
            // Realtime callbacks arrive on SignalR's own threads. Everything
            // touching Windows presentation state or mutable AppState hops to UI.
            OnUi(() =>
            {
                _popup.SetConnectionState(state);
                if (state == RealtimeConnectionState.Connected) _popup.SetSubscriptionLapsed(false);
            });
        };
        _realtime.Revoked += () => OnUi(HandleRevokedToken);
        _realtime.UpgradeUnauthorized += () => OnUi(RevalidateToken);
        _realtime.SubscriptionLapsed += () => OnUi(() => _popup.SetSubscriptionLapsed(true));
        _realtime.DesktopReleaseAnnounced += (release) => OnUi(() =>
        {
            _updates.ServerAnnounced(release.Windows?.Version);
            PublishAnnouncedUpdate();
        });
        _realtime.SnapshotReceived += (snapshot) =>
        {
            // ServerAnnounced runs on the realtime thread, and only the popup property update is
            // posted.
            _updates.ServerAnnounced(snapshot.DesktopRelease?.Windows?.Version);
            OnUi(PublishAnnouncedUpdate);
            // Must run before ApplySnapshot, so a sign-in from another boot or login never reaches
            // AppState or the flexible room settings.
            EnforceLoginScopedSignIn(snapshot.Device);
            _settings.SynchronizeFlexibleRoomSession(snapshot.Device.SignedInMemberId,
                snapshot.Rooms.Where(r => r.Active).Select(r => r.Id));
            _state.ApplySnapshot(snapshot);
            OnUi(StartBleIfConfigured);
        };
        _realtime.SignalCreated += (signal) =>
        {
            // The toast decision runs before UpsertSignal, so MaybeToastSignalUpdate can compare
            // against the stored previous status.
            MaybeToastNewSignal(signal);
            _state.UpsertSignal(signal);
        };
        _realtime.SignalUpdated += (signal) =>
        {
            MaybeToastSignalUpdate(signal);
            _state.UpsertSignal(signal);
        };
        _realtime.MemberUpdated += (m) => _state.UpsertMember(m);
        _realtime.OfficeUpdated += (o) =>
        {
            // When SetOffice returns false, the connection is left as it is.
            if (!_state.SetOffice(o)) return;
            // Device token and office scope are fixed handshake state. An
            // office change resets this endpoint under a new generation;
            // ignore every old callback while it is disposed.
            long generation = AdvanceSession();
            CrashReporter.Instance.Sender = null;
            _realtime.Stop();
            OnUi(() => ReconnectAfterOfficeBoundary(generation));
        };
        _realtime.RoomsUpdated += (r) =>
        {
            _settings.SynchronizeFlexibleRoomSession(_state.SignedInMemberId,
                r.Where(room => room.Active).Select(room => room.Id));
            _state.SetRooms(r); OnUi(StartBleIfConfigured);
        };
        _realtime.TypesUpdated += (t) => _state.SetTypes(t);
        _realtime.SessionStarted += (device, member) =>
        {
            // The scope is recorded before EnforceLoginScopedSignIn, so that check sees the
            // current boot and login and keeps this sign-in.
            RecordSignInScope();
            EnforceLoginScopedSignIn(device);
            _settings.BeginFlexibleRoomSession(device.SignedInMemberId);
            _state.UpsertMember(member);
            _state.SetDevice(device);
        };
        _realtime.SessionEnded += OnSessionEnded;
    }

    private void OnSessionEnded()
    {
        _state.ClearSignedInMember();
        ClearSignInScope();
        // Re-read the room snapshot so the state reflects who is still signed
        // in, unless the session changed meanwhile.
        var api = _api;
        if (api == null) return;
        // Read before the request, so a pairing change during the HTTP call makes the result
        // stale.
        var generation = Interlocked.Read(ref _sessionGeneration);
        _ = Task.Run(async () =>
        {
            try
            {
                var snapshot = await api.GetStateAsync().ConfigureAwait(false);
                // Both checks are needed: the generation catches teardowns, and the reference
                // check catches a client replaced without a generation change, such as the office
                // reconnect.
                if (!IsCurrentSession(generation) || !ReferenceEquals(_api, api)) return;
                // Apply the SnapshotReceived trust boundary before this
                // independent HTTP snapshot mutates state or settings.
                EnforceLoginScopedSignIn(snapshot.Device);
                _settings.SynchronizeFlexibleRoomSession(snapshot.Device.SignedInMemberId,
                    snapshot.Rooms.Where(r => r.Active).Select(r => r.Id));
                _state.ApplySnapshot(snapshot);
            }
            catch
            {
                // The realtime room snapshot remains the fallback.
            }
        });
    }

    /// The tray icon's count and tooltip. It reflects the requests this
    /// desktop *shows* (popup, toasts), which in shared mode belong to a
    /// specific room — and which is not always the paired one.
    private void OnStateChanged()
    {
        // Null outside shared mode, or when no confirmed room exists. TrayBadgeCount then receives
        // null as the room.
        var roomId = CurrentWorkstationRoomId();
        int count = _state.TrayBadgeCount(roomId);
        _trayIcon.Icon = TrayIconFactory.Get(count);
        // Example: paired with count 3 gives Tray_StatusWaitingCount(3), and count 0 gives the
        // nobody-waiting text.
        _trayIcon.Text = _state.Pairing == null ? Strings.Tray_StatusNotPaired
            : count == 0
            ? Strings.Tray_StatusNobodyWaiting
            : Strings.Tray_StatusWaitingCount(count);
        if (_popup.Visible) _popup.RebuildUi();
    }

    /// <summary>
    /// Toasts only when every condition holds: there is an effective member, in shared mode the
    /// signal is for this desk's confirmed room, the signal is in that member's personal queue, the
    /// member is not on dnd, and toast preferences are enabled.
    /// </summary>
    private void MaybeToastNewSignal(Signal signal)
    {
        var effectiveId = _state.EffectiveMemberId;
        if (effectiveId == null) return;
        if (_state.IsSharedMode)
        {
            var workstationRoomId = CurrentWorkstationRoomId();
            if (workstationRoomId == null || signal.RoomId != workstationRoomId) return;
        }
        var recipient = _state.MemberById(effectiveId);
        if (!signal.InPersonalQueue(
            effectiveId,
            recipient?.OnShift ?? true,
            recipient?.IsProviderDept ?? false)) return;
        if (recipient?.Status == "dnd") return;
        var preferences = _state.EffectiveDesktopToastPreferences();
        if (!preferences.Enabled) return;
        var room = _state.RoomById(signal.RoomId);
        var type = _state.TypeById(signal.TypeId);
        var requester = _state.MemberById(signal.RequesterId);
        _toasts.ShowNewSignal(signal,
            room?.Name ?? Strings.Fallback_Room,
            Strings.SignalTypeLabel(type, _state.Office.Vertical), requester?.Name, preferences);
    }

    /// <summary>
    /// Outside shared mode this returns null. Otherwise it returns whatever room the settings
    /// confirm for the signed-in member among the active room ids.
    /// </summary>
    private string? CurrentWorkstationRoomId()
    {
        if (!_state.IsSharedMode) return null;
        var rooms = _state.ActiveRooms();
        return _settings.ConfirmedFlexibleRoom(_state.SignedInMemberId,
            rooms.Select(r => r.Id));
    }

    /// <summary>
    /// Two steps. First, any toast for this member is dismissed when the signal stops being active
    /// or someone else acknowledged it. Then, in room mode and only for the paired room, status
    /// transitions are announced.
    /// </summary>
    private void MaybeToastSignalUpdate(Signal signal)
    {
        var me = _state.EffectiveMemberId;
        if (me != null && (!signal.IsActive || (signal.Status == "acknowledged" &&
            signal.AcknowledgedBy != null && signal.AcknowledgedBy != me)))
        {
            _toasts.DismissSignalToast(signal.Id);
        }
        if (!_state.IsRoomMode || signal.RoomId != _state.Pairing?.RoomId) return;
        // A repeated snapshot or reconnect refresh is not a second event.
        var previous = _state.Signals.FirstOrDefault(s => s.Id == signal.Id);
        if (signal.Status == "acknowledged" && previous?.Status != "acknowledged")
        {
            // Falls back to the assigned provider when the acknowledger is unknown.
            var provider = _state.MemberById(signal.AcknowledgedBy) ?? _state.MemberById(signal.ProviderId);
            var room = _state.RoomById(signal.RoomId);
            _toasts.ShowAcknowledged(provider?.Name ?? Strings.Fallback_Provider,
                room?.Name ?? Strings.Fallback_Room);
        }
        else if (signal.Status == "done" && previous?.Status != "done")
        {
            var room = _state.RoomById(signal.RoomId);
            _toasts.ShowDone(room?.Name ?? Strings.Fallback_Room, signal.ClearedBy);
        }
    }

    private void StartBleIfConfigured() => _ble.Stop();

    private void ShowPairDialog()
    {
        // Keep this prewarmed code unspent while a setup form is only being
        // browsed. The form takes its own snapshot if still available; opening
        // and canceling it starts a fresh idle timer instead of immediately
        // requesting another login ticket.
        _qrPrewarmer?.Stop();
        using var form = new PairForm(_qrPrewarmer?.TakeSnapshot());
        // On success, ApplyPairing disposes the prewarmer. On cancel, it restarts only while the
        // station is still unpaired.
        if (form.ShowDialog() == DialogResult.OK && form.Result != null)
        {
            ApplyPairing(form.Result);
        }
        else if (_state.Pairing == null)
        {
            _qrPrewarmer?.Start();
        }
    }

    /// <summary>
    /// Replaces the whole session. The old generation, crash sender, prewarmer, realtime
    /// connection, BLE and client are torn down before a new client and connection start with the
    /// redeemed device token. When no config is passed, the one TokenStore holds is used.
    /// </summary>
    private void ApplyPairing(PairRedeemResponse result, PairingConfig? config = null)
    {
        AdvanceSession();
        CrashReporter.Instance.Sender = null;
        StopQrPrewarm(dispose: true);
        _realtime.Stop();
        _ble.Stop();
        _api?.Dispose();
        _settings.EndFlexibleRoomSession();
        config ??= TokenStore.LoadConfig();
        _state.Pairing = config;
        // Created after AdvanceSession, so the client binds to the new generation.
        _api = NewDeviceClient(config.BaseUrl, result.DeviceToken);
        CrashReporter.Instance.FlushQueueAsync();
        _realtime.Start(config.BaseUrl, result.DeviceToken);
        _popup.RebuildUi();
    }

    /// <summary>
    /// The client is bound to the generation current at creation. Its revocation callback and the
    /// crash sender act only while both that generation and this exact client are still current.
    /// </summary>
    private ApiClient NewDeviceClient(string baseUrl, string token)
    {
        var generation = Interlocked.Read(ref _sessionGeneration);
        var client = new ApiClient(baseUrl, token);
        client.OnDeviceTokenRevoked = () => OnUi(() =>
        {
            if (IsCurrentSession(generation) && ReferenceEquals(_api, client)) HandleRevokedToken();
        });
        CrashReporter.Instance.Sender = async reports =>
        {
            if (!IsCurrentSession(generation) || !ReferenceEquals(_api, client))
                throw new InvalidOperationException("Crash sender session ended.");
            var result = await client.SendRawCrashReportsAsync(reports).ConfigureAwait(false);
            // Checked again after the send, so a session change during the network call becomes an
            // exception instead of a success reported under the new session.
            if (!IsCurrentSession(generation) || !ReferenceEquals(_api, client))
                throw new InvalidOperationException("Crash sender session changed.");
            return result;
        };
        return client;
    }

    /// <summary>
    /// Posted after an office change stopped the connection. It rebuilds the client from stored
    /// credentials under the generation the office handler created.
    /// </summary>
    private void ReconnectAfterOfficeBoundary(long generation)
    {
        if (!IsCurrentSession(generation) || _state.Pairing == null) return;
        var config = TokenStore.LoadConfig();
        var token = TokenStore.LoadToken();
        if (config == null || token == null)
        {
            // Do not stay logically paired while the UI waits on a stopped
            // connection with no credential able to recover.
            HandleRevokedToken();
            return;
        }
        var retired = _api;
        _api = null;
        // The retired client is disposed before the new one exists, and _api is null in between.
        retired?.Dispose();
        // A concurrent callback may already have unpaired. Never resurrect it.
        if (!IsCurrentSession(generation) || _state.Pairing == null) return;
        _api = NewDeviceClient(config.BaseUrl, token);
        CrashReporter.Instance.FlushQueueAsync();
        _realtime.Start(config.BaseUrl, token);
    }

    /// Asks once, the next time the message loop idles, whether a crash report
    /// left over from the previous run may be sent; otherwise it is discarded.
    private void AskAboutPreviousCrash()
    {
        // Null means no crash from the previous run is waiting, so no idle handler is added.
        var crash = CrashReporter.Instance.AwaitingConsent;
        if (crash == null) return;

        void OnCrashAsked(object? sender, EventArgs e)
        {
            // Removed before the modal dialog, because its own message loop raises Idle and would
            // otherwise show the dialog again.
            Application.Idle -= OnCrashAsked;
            using var form = new CrashConsentForm(crash);
            form.ShowDialog();
            if (form.Result == CrashConsentForm.Answer.Send)
                CrashReporter.Instance.SendPending();
            else
                CrashReporter.Instance.DiscardPending();
        }

        Application.Idle += OnCrashAsked;
    }

    private void StartQrPrewarm()
    {
        // Created only once and reused by later StartQrPrewarm calls until it is disposed.
        _qrPrewarmer ??= new SetupQrPrewarmer();
        _qrPrewarmer.Start();
    }

    private void StopQrPrewarm(bool dispose)
    {
        _qrPrewarmer?.Stop();
        if (dispose)
        {
            _qrPrewarmer?.Dispose();
            _qrPrewarmer = null;
        }
    }

    /// Physically in the station, so no verification ceremony.
    private async void UnpairDevice()
    {
        if (_state.Pairing == null) return;
        if (MessageBox.Show(
            Strings.Unpair_ConfirmBody,
            Strings.Unpair_ConfirmTitle,
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

        var api = _api;
        // Captured before the await, so the code after it can tell whether another session
        // replaced this one.
        long generation = Interlocked.Read(ref _sessionGeneration);
        if (api == null) return;
        try
        {
            await api.RevokeCurrentDeviceAsync();
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            // Already revoked. Clear locally below.
        }
        catch
        {
            MessageBox.Show(
                Strings.Error_CouldntReachServer,
                Strings.Unpair_ConfirmTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The revoke may complete after another pairing replaced this one;
        // never apply this change to that replacement.
        if (!IsCurrentSession(generation) || !ReferenceEquals(_api, api)) return;

        // Local teardown after the server revoke succeeded or was already done. The client is
        // disposed last, once nothing refers to it.
        _api = null;
        AdvanceSession();
        CrashReporter.Instance.Sender = null;
        _realtime.Stop();
        _ble.Stop();
        TokenStore.Clear();
        ClearSignInScope();
        _state.ResetForUnpair();
        _trayIcon.Text = Strings.Tray_StatusNotPaired;
        _popup.RebuildUi();
        StartQrPrewarm();
        api?.Dispose();
    }

    /// <summary>
    /// Unlike unpairing, this does not ask the server and shows the unlinked notice. It returns
    /// early when already unpaired, so repeated revocation signals act only once.
    /// </summary>
    private void HandleRevokedToken()
    {
        if (_state.Pairing == null) return;
        AdvanceSession();
        CrashReporter.Instance.Sender = null;
        _api?.Dispose();
        _api = null;
        _realtime.Stop();
        _ble.Stop();
        TokenStore.Clear();
        ClearSignInScope();
        _state.ResetForUnpair();
        _trayIcon.Text = Strings.Tray_StatusNotPaired;
        _popup.ShowUnlinkedNotice();
        _popup.RebuildUi();
        StartQrPrewarm();
    }

    /// Called when the realtime connection was refused as unauthorized.
    /// Re-checks the token over HTTP at most once every 10 s; the API client
    /// reports a revoked token through its own callback.
    private void RevalidateToken()
    {
        var api = _api;
        if (api == null || _state.Pairing == null) return;
        // Example: the last check at 10:00:00 and a refusal at 10:00:07 gives 7 s, which is under
        // 10, so nothing is sent.
        if ((DateTime.UtcNow - _lastRevalidate).TotalSeconds < 10) return;
        _lastRevalidate = DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            try { await api.GetStateAsync().ConfigureAwait(false); }
            catch { }
        });
    }

    /// <summary>
    /// Advances the generation and clears the crash sender before disposing, so late callbacks find
    /// a stale session.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            AdvanceSession();
            CrashReporter.Instance.Sender = null;
            _trayIcon.Dispose();
            _realtime.Dispose();
            _ble.Dispose();
            _toasts.Dispose();
            _qrPrewarmer?.Dispose();
            var api = _api;
            _api = null;
            api?.Dispose();
            _popup.Dispose();
        }
        base.Dispose(disposing);
    }

    private void ShowAboutFromMenu()
    {
        using var about = new AboutForm(_state);
        about.ShowDialog();
    }

    void OpenOnFirstIdle(object? sender, EventArgs e)
    {
        // Removed first so the handler runs only on the first idle.
        Application.Idle -= OpenOnFirstIdle;
        _popup.ShowNearTray();
    }
    }
