/*
 * Exercises the station window of a shared computer against the stub server: revocation, sign-in
 * by a code a phone approves, room confirmation, a lapsed subscription and the settings pane.
 * Other tests check in memory which screen the popup picks and how long a flexible room
 * confirmation lasts. Start saves a token and config the way pairing does, builds the tray context
 * and opens the popup. SharedDevice pairs a device on the server, and ApproveSignIn plays the
 * phone. Screens are recognised by CrashReporter.Instance.Screen and by the texts AppHome.Texts
 * collects from the popup.
 */
using RalvoLio.Windows;
using RalvoLio.Windows.Api;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;

namespace RalvoLio.Tests;

[Collection("server")]
public class StationWindowTests(StubServer server)
{
    /// <summary>The app as Program starts it, with its window open; paired as a shared computer when a device is given.</summary>
    private static (TrayApplicationContext App, AppState State, PopupForm Popup) Start(string? token = null, string? deviceId = null)
    {
        // Without a token the app starts unpaired; callers passing a token also pass the device id
        // from SharedDevice.
        if (token != null)
        {
            TokenStore.SaveToken(token);
            TokenStore.SaveConfig(new PairingConfig { BaseUrl = ApiClient.DefaultServer, Role = "shared", DeviceId = deviceId! });
        }
        var settings = LocalSettings.Load(out var fromScratch);
        // Applied as at a real start; its result doesn't matter here.
        settings.MigrateDesktopDefaults(fromScratch);
        var app = new TrayApplicationContext(settings, false, new UpdateService());
        var popup = AppHome.Field<PopupForm>(app, "_popup");
        popup.ShowNearTray();
        var state = AppHome.Field<AppState>(app, "_state");
        // Connected once the first snapshot is in.
        if (token != null) Assert.True(AppHome.PumpUntil(() => state.Office.Id != ""));
        return (app, state, popup);
    }

    private (string Token, string DeviceId) SharedDevice()
    {
        var device = server.Call("POST", "/stub/pair/devices", new { role = "shared" })!.Value;
        return (device.GetProperty("deviceToken").GetString()!, device.GetProperty("device").GetProperty("id").GetString()!);
    }

    /// <summary>A phone approves the sign-in code the window shows.</summary>
    private void ApproveSignIn(string deviceId, string memberId)
    {
        string? ticket = null;
        // A sign-in request for this device is listed only once the window has asked for a code,
        // so the stub is polled until one appears and its ticket is kept.
        Assert.True(AppHome.PumpUntil(() => (ticket = server.Call("GET", "/stub/sign-in/requests")!.Value.EnumerateArray()
            .Where(t => t.GetProperty("deviceId").GetString() == deviceId)
            .Select(t => t.GetProperty("ticket").GetString()).FirstOrDefault()) != null));
        server.Call("POST", "/stub/sign-in/approve", new { ticket, memberId });
    }

    private static bool Shows(Control popup, string text) => AppHome.Texts(popup).Contains(text);

    /// <summary>
    /// First throws when no control of that type has exactly this text, which fails the test.
    /// </summary>
    private static T Find<T>(Control root, string text) where T : Control => Descendants(root).OfType<T>().First(c => c.Text == text);

    private static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

    [Fact]
    public void RevokedComputerGetsTheWelcomeStepWithTheUnlinkedNotice()
    {
        using var home = new AppHome();
        var (token, deviceId) = SharedDevice();
        var (app, _, popup) = Start(token, deviceId);
        using (app)
        {
            // While the device is still linked the welcome step must not show.
            Assert.False(Shows(popup, Strings.Setup_ThisComputer));
            server.Call("POST", $"/stub/devices/{deviceId}/revoke");
            // Revocation reaches the app on its own, and the popup falls back to the welcome step
            // with the unlinked notice and a Pair button.
            Assert.True(AppHome.PumpUntil(() => Shows(popup, Strings.Setup_UnlinkedNotice)));
            Assert.Contains(Strings.Setup_ThisComputer, AppHome.Texts(popup));
            Assert.Contains(Strings.Common_Pair, AppHome.Texts(popup));
            // The crash reporter's screen follows the popup to onboarding.
            Assert.Equal("onboarding", CrashReporter.Instance.Screen);
        }
    }

    [Fact]
    public void UnlinkedNoticeEndsWhenTheWelcomeStepIsLeft()
    {
        using var home = new AppHome();
        var state = new AppState();
        using var popup = new PopupForm(() => null, state, LocalSettings.Load(out _), () => null);
        popup.ShowUnlinkedNotice();
        // Rebuilds that stay on the welcome step keep the notice.
        popup.RebuildUi();
        popup.RebuildUi();
        Assert.True(Shows(popup, Strings.Setup_UnlinkedNotice));

        state.Pairing = new PairingConfig { Role = "member" };
        // One rebuild while paired leaves the welcome step, so after unpairing again the step
        // shows without the notice.
        popup.RebuildUi();
        state.Pairing = null;
        popup.RebuildUi();
        Assert.True(Shows(popup, Strings.Setup_ThisComputer));
        Assert.False(Shows(popup, Strings.Setup_UnlinkedNotice));
    }

    [Fact]
    public void SignInStepShowsACodeAndTheApprovedMemberGetsTheStationThenSignsOut()
    {
        using var home = new AppHome();
        var (token, deviceId) = SharedDevice();
        var (app, state, popup) = Start(token, deviceId);
        using (app)
        {
            // With an empty argument the countdown text is only its prefix, so it matches however
            // many seconds remain.
            var countdown = Strings.Qr_CodeRefreshesIn("");
            Assert.True(AppHome.PumpUntil(() => AppHome.Texts(popup).Any(t => t.StartsWith(countdown))
                && Shows(popup, Strings.SignIn_ToStation(state.Office.Name))));
            Assert.Contains(Strings.SignIn_FlexibleHint, AppHome.Texts(popup));
            Assert.Equal("pairing", CrashReporter.Instance.Screen);

            ApproveSignIn(deviceId, "mem_lee");
            var name = state.MemberById("mem_lee")!.Name;
            // The approved member's name comes from the state, and the queue screen shows it with
            // the flexible chip.
            Assert.True(AppHome.PumpUntil(() => Shows(popup, Strings.SignedIn_As(name))));
            Assert.Contains(Strings.Chip_Flexible, AppHome.Texts(popup));
            Assert.Equal("queue", CrashReporter.Instance.Screen);

            Find<RoundedButton>(popup, Strings.Common_SignOut).PerformClick();
            // Signing out returns to the scan step, and the server's device record must have no
            // signed-in member left.
            Assert.True(AppHome.PumpUntil(() => Shows(popup, Strings.SignIn_ScanToSignIn)));
            var device = server.Call("GET", "/stub/devices")!.Value.EnumerateArray()
                .Select(d => d.GetProperty("device")).First(d => d.GetProperty("id").GetString() == deviceId);
            Assert.Null(device.GetProperty("signedInMemberId").GetString());
        }
    }

    [Fact]
    public void StationKeepsTheConfirmedRoomAndShowsTheLapsedSubscription()
    {
        using var home = new AppHome();
        var (token, deviceId) = SharedDevice();
        var (app, state, popup) = Start(token, deviceId);
        using (app)
        {
            ApproveSignIn(deviceId, "mem_gomez");
            // After sign-in the flexible station asks for a room, and the sidebar shows its
            // pick-a-room label until one is confirmed.
            Assert.True(AppHome.PumpUntil(() => Shows(popup, Strings.Flexible_ChooseRoom)));
            Assert.True(Shows(popup, Strings.Label_PickRoomSidebar));

            // Index 1 picks a room other than the first listed.
            var room = state.ActiveRooms()[1];
            // The room picker is the themed combo box whose items are Room objects.
            Descendants(popup).OfType<ThemedComboBox>().First(c => c.Items.OfType<Room>().Any()).SelectedItem = room;
            Find<RoundedButton>(popup, Strings.Flexible_ChooseRoom).PerformClick();
            Assert.True(AppHome.PumpUntil(() => Shows(popup, room.Name) && !Shows(popup, Strings.Label_PickRoomSidebar)));
            var settings = LocalSettings.Load(out _);
            // A fresh load from disk shows the confirmation was saved for mem_gomez.
            Assert.Equal(room.Id, settings.ConfirmedFlexibleRoom("mem_gomez", [room.Id]));

            server.Call("POST", "/stub/subscription/lapse");
            // A lapse on the server reaches the open window, which shows the lapsed title.
            Assert.True(AppHome.PumpUntil(() => Shows(popup, Strings.Subscription_LapsedTitle)));
        }
    }

    [Fact]
    public void SettingsPaneChecksForUpdatesAndStaysOpenAcrossRebuilds()
    {
        using var home = new AppHome();
        var (token, deviceId) = SharedDevice();
        var (app, state, popup) = Start(token, deviceId);
        using (app)
        {
            ApproveSignIn(deviceId, "mem_park");
            Assert.True(AppHome.PumpUntil(() => Shows(popup, Strings.Common_Settings)));
            Find<RoundedButton>(popup, Strings.Common_Settings).PerformClick();
            Assert.True(AppHome.PumpUntil(() => CrashReporter.Instance.Screen == "settings"));
            Assert.Contains(Strings.About_Version(UpdateService.CurrentVersion), AppHome.Texts(popup));
            Assert.Contains(Strings.Label_FlexibleWorkstation, AppHome.Texts(popup));
            Assert.Contains(Strings.Settings_UnpairDevice, AppHome.Texts(popup));

            Find<RoundedButton>(popup, Strings.Update_CheckForUpdates).PerformClick();
            // Checking for updates ends in the unavailable message.
            Assert.True(AppHome.PumpUntil(() => Shows(popup, Strings.Update_Unavailable)));

            Find<RoundedButton>(popup, Strings.Common_Done).PerformClick();
            // Done closes the pane and returns to the queue screen.
            Assert.True(AppHome.PumpUntil(() => CrashReporter.Instance.Screen == "queue"));
        }
    }

    /// <summary>
    /// No pairing shows onboarding, and a shared computer needs a signed-in member before the
    /// queue. A room station shows the queue unless the office requires a signed-in sender and
    /// nobody is signed in. A member device shows the queue even when that setting is on.
    /// </summary>
    [Theory]
    [InlineData(null, false, false, "onboarding")]
    [InlineData("shared", false, false, "pairing")]
    [InlineData("shared", false, true, "queue")]
    [InlineData("room", false, false, "queue")]
    [InlineData("room", true, false, "pairing")]
    [InlineData("room", true, true, "queue")]
    [InlineData("member", true, false, "queue")]
    public void ViewFollowsPairingAndSignIn(string? role, bool requireSignedInSender, bool signedIn, string screen)
    {
        using var home = new AppHome();
        var state = new AppState();
        if (role != null) state.Pairing = new PairingConfig { Role = role, RoomId = "room_op1", RoomName = "Op 1" };
        state.ApplySnapshot(new StateResponse
        {
            Office = new Office { Id = "off", Name = "Office", Settings = new OfficeSettings { RequireSignedInSender = requireSignedInSender } },
            Device = new Device { Role = role ?? "", MemberId = role == "member" ? "mem_lee" : null, SignedInMemberId = signedIn ? "mem_gomez" : null },
        });
        using var popup = new PopupForm(() => null, state, LocalSettings.Load(out _), () => null);
        // Each rebuild picks the screen from pairing, office settings and sign-in, and reports it
        // to the crash reporter.
        popup.RebuildUi();
        Assert.Equal(screen, CrashReporter.Instance.Screen);
    }

    [Theory]
    [InlineData("mem_a", "room_1,room_2", "room_1")] // the same member, the room still active: kept
    [InlineData("mem_a", "room_2", null)]            // the room was deactivated
    [InlineData("mem_b", "room_1,room_2", null)]     // someone else signed in
    [InlineData(null, "room_1,room_2", null)]        // signed out
    public void FlexibleRoomConfirmationLastsOnlyForItsSession(string? signedIn, string activeRooms, string? kept)
    {
        using var home = new AppHome();
        var settings = LocalSettings.Load(out _);
        settings.ConfirmFlexibleRoom("mem_a", "room_1");
        // Syncs with the session that is now signed in and with the rooms still active; the reload
        // below shows whether the confirmation survived on disk.
        settings.SynchronizeFlexibleRoomSession(signedIn, activeRooms.Split(','));

        var reloaded = LocalSettings.Load(out _);
        Assert.Equal(kept, reloaded.ConfirmedFlexibleRoom("mem_a", ["room_1", "room_2"]));
        // In every row the last room stays room_1, so the sync clears only the session's
        // confirmation.
        Assert.Equal("room_1", reloaded.LastFlexibleRoomId);
    }
}
