using System.Net.Http;
using System.Reflection;
using RalvoLio.Windows;
using RalvoLio.Windows.Realtime;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;

namespace RalvoLio.Tests;

/// <summary>Unpair, a device revoked by the admin, and the sign-in scope.</summary>
[Collection("server")]
public class UnpairTests(StubServer server)
{
    private readonly StubServer _server = server;

    [Fact]
    public void UnpairFromTheTrayMenuRevokesTheDeviceOnOkOnly()
    {
        using var home = new AppHome();
        var (token, _) = _server.PairApp("member", memberId: "mem_lee");
        using var context = Start(out var state);
        var tray = AppHome.Field<NotifyIcon>(context, "_trayIcon");
        var unpair = tray.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == Strings.Tray_Unpair);

        // Cancel in the confirm box changes nothing.
        var boxes = Answer(Strings.Unpair_ConfirmTitle, DialogResult.Cancel);
        ClickFromMenu(tray.ContextMenuStrip, unpair);
        AppHome.PumpUntil(() => false, 300);
        Assert.Equal(1, boxes());
        Assert.NotNull(state.Pairing);
        Assert.NotNull(TokenStore.LoadToken());
        Assert.NotNull(_server.Call("GET", "/api/device/state", token: token));

        // OK revokes this device on the server and returns to the welcome step.
        // Only the confirm box: the server's answer, not a could-not-reach box.
        boxes = Answer(Strings.Unpair_ConfirmTitle, DialogResult.OK);
        ClickFromMenu(tray.ContextMenuStrip, unpair);
        Assert.True(AppHome.PumpUntil(() => state.Pairing == null));
        AppHome.PumpUntil(() => false, 300);
        Assert.Equal(1, boxes());
        var refused = Assert.Throws<HttpRequestException>(() => _server.Call("GET", "/api/device/state", token: token));
        Assert.StartsWith("401", refused.Message);
        Assert.Null(TokenStore.LoadToken());
        Assert.Null(TokenStore.LoadConfig());
        Assert.Equal(Strings.Tray_StatusNotPaired, tray.Text);
        var popup = AppHome.Field<PopupForm>(context, "_popup");
        popup.ShowNearTray();
        Assert.Contains(Strings.Setup_ThisComputer, AppHome.Texts(popup));
        Assert.DoesNotContain(Strings.Setup_UnlinkedNotice, AppHome.Texts(popup));
        popup.Hide();
    }

    [Fact]
    public void DeviceRevokedByTheAdminReturnsToWelcomeWithTheUnlinkedNotice()
    {
        using var home = new AppHome();
        var (_, deviceId) = _server.PairApp("shared");
        using var context = Start(out var state);

        _server.Call("POST", $"/stub/devices/{deviceId}/revoke");
        Assert.True(AppHome.PumpUntil(() => state.Pairing == null));
        Assert.Null(TokenStore.LoadToken());
        Assert.Equal(Strings.Tray_StatusNotPaired, AppHome.Field<NotifyIcon>(context, "_trayIcon").Text);
        var popup = AppHome.Field<PopupForm>(context, "_popup");
        popup.ShowNearTray();
        Assert.Contains(Strings.Setup_UnlinkedNotice, AppHome.Texts(popup));
        popup.Hide();
    }

    public static TheoryData<double?, string?, string?, bool> Scopes => new()
    {
        { 0, "sid:1", "sid:1", true },
        { 90, "sid:1", "sid:1", true },     // boot drift inside the tolerance
        { -119, "sid:1", "sid:1", true },
        { 150, "sid:1", "sid:1", false },   // outside it: another boot
        { -150, "sid:1", "sid:1", false },
        { 0, "sid:1", "sid:2", false },     // another login session
        { 0, null, null, false },           // unknown sessions never match
        { 0, "", "", false },
        { 0, "sid:1", null, false },
        { null, "sid:1", "sid:1", false },  // recorded outside a station grant
    };

    [Theory, MemberData(nameof(Scopes))]
    public void SignInScopeMatchesOnlyTheSameBootAndLoginSession(double? driftSeconds, string? recordedSession,
        string? currentSession, bool matches)
    {
        var boot = new DateTime(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        DateTime? recorded = driftSeconds is { } drift ? boot.AddSeconds(drift) : null;
        Assert.Equal(matches, StationSignInScope.Matches(recorded, recordedSession, boot, currentSession));
    }

    [Fact]
    public void LoginSessionIdentifierIsKnownHere() => Assert.False(string.IsNullOrEmpty(LoginSessionIdentifier.Current()));

    [Theory]
    [InlineData("shared", null, true)]      // a sign-in from another boot is dropped and signed out
    [InlineData("member", "mem_lee", false)] // a member pairing keeps its credential
    public void SignInRecordedInAnotherBootIsDroppedOnStart(string role, string? memberId, bool signedOut)
    {
        using var home = new AppHome();
        var (token, deviceId) = _server.PairApp(role, memberId: memberId);
        var ticket = _server.Call("POST", "/api/device/sign-in/requests", token: token)!.Value.GetProperty("ticket").GetString();
        _server.Call("POST", "/stub/sign-in/approve", new { ticket, memberId = "mem_gomez" });
        var recorded = LocalSettings.Load(out _);
        recorded.SignInBootUtc = DateTime.UtcNow.AddDays(-3);
        recorded.SignInLoginSessionId = LoginSessionIdentifier.Current();
        recorded.Save();

        using var context = Start(out var state);
        var settings = AppHome.Field<LocalSettings>(context, "_settings");
        Assert.True(AppHome.PumpUntil(() => settings.SignInBootUtc == null && settings.SignInLoginSessionId == null));
        Assert.Equal(signedOut, AppHome.PumpUntil(() => ServerSignedIn(deviceId) == null, signedOut ? 10000 : 1000));
        Assert.Null(LocalSettings.Load(out _).SignInBootUtc);
        Assert.Equal(signedOut ? null : "mem_gomez", state.SignedInMemberId);
    }

    [Fact]
    public void RefusedConnectRechecksTheTokenAtMostEvery10Seconds()
    {
        using var home = new AppHome();
        // A token the server does not know: every connect is refused, and a re-check answers 401.
        TokenStore.SaveToken("unknown-token");
        TokenStore.SaveConfig(new PairingConfig { BaseUrl = _server.Url, Role = "shared", DeviceId = "dev_gone" });
        using var context = Start(out var state, waitForSnapshot: false);
        var lastRevalidate = typeof(TrayApplicationContext).GetField("_lastRevalidate", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var refusals = 0;
        AppHome.Field<RealtimeClient>(context, "_realtime").UpgradeUnauthorized += () => Interlocked.Increment(ref refusals);

        // A re-check 5 s ago holds the next refusal back.
        lastRevalidate.SetValue(context, DateTime.UtcNow.AddSeconds(-5));
        Assert.True(AppHome.PumpUntil(() => refusals >= 1));
        AppHome.PumpUntil(() => false, 500);
        Assert.NotNull(state.Pairing);

        // Once 10 s have passed, the next refusal re-checks over HTTP and the 401 unpairs.
        lastRevalidate.SetValue(context, DateTime.UtcNow.AddSeconds(-11));
        Assert.True(AppHome.PumpUntil(() => state.Pairing == null));
        Assert.True(refusals >= 2);
    }

    /// <summary>Starts the app as Program does and waits for its first snapshot.</summary>
    private static TrayApplicationContext Start(out AppState state, bool waitForSnapshot = true)
    {
        var settings = LocalSettings.Load(out var fromScratch);
        settings.MigrateDesktopDefaults(fromScratch);
        var context = new TrayApplicationContext(settings, false, new UpdateService());
        state = AppHome.Field<AppState>(context, "_state");
        var pairing = state.Pairing!;
        var shown = state;
        if (waitForSnapshot) Assert.True(AppHome.PumpUntil(() => shown.Device.Id == pairing.DeviceId));
        return context;
    }

    private string? ServerSignedIn(string deviceId) =>
        _server.Call("GET", "/stub/devices")!.Value.EnumerateArray()
            .Select(d => d.GetProperty("device")).Single(d => d.GetProperty("id").GetString() == deviceId)
            .GetProperty("signedInMemberId").GetString();

    /// <summary>Opens the tray menu (its Opening shows the item) and clicks the item.</summary>
    private static void ClickFromMenu(ContextMenuStrip menu, ToolStripItem item)
    {
        menu.Show(Point.Empty);
        Assert.True(item.Visible);
        item.PerformClick();
        menu.Close();
    }

    /// <summary>
    /// Answers each message box with this title from inside its modal loop, as a click on a button would.
    /// The returned call stops answering and tells how many boxes were shown.
    /// </summary>
    private static Func<int> Answer(string title, DialogResult answer)
    {
        var boxes = new List<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text == title && !boxes.Contains(f)).ToList())
            {
                boxes.Add(box);
                box.DialogResult = answer;
            }
        };
        timer.Start();
        return () => { timer.Dispose(); return boxes.Count; };
    }

    /// <summary>Runs the tray's posts on this thread's WinForms queue, as under Application.Run, until disposed.</summary>
}
