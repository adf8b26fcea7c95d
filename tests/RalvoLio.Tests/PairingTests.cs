/*
 * Drives pairing and the tray against the shared stub server. One test pairs through PairForm with
 * a code the server issues, and another watches a paired tray react to a signal posted by a second
 * device. The rest check badge counting, personal-queue membership and API error mapping on
 * objects built in memory. Tests that run the app open an AppHome first, read the forms' and
 * contexts' private fields through AppHome.Field, and wait for asynchronous work with
 * AppHome.PumpUntil. Signals created on the server are cancelled in finally blocks, because every
 * test in the "server" collection shares that server.
 */
using RalvoLio.Windows;
using RalvoLio.Windows.Api;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;

namespace RalvoLio.Tests;

/// <summary>Pairing by code and the live station in the tray.</summary>
[Collection("server")]
public class PairingTests(StubServer server)
{
    [Fact]
    public void PairingByACodeThroughPairFormSavesTokenAndConfig()
    {
        using var home = new AppHome();
        // The stub issues a pairing code for room room_op2; the room and office names asserted
        // later are expected to come back from the server as part of the pairing answer.
        var code = server.Call("POST", "/stub/pair/codes", new { role = "room", roomId = "room_op2" })!.Value
            .GetProperty("code").GetString()!;
        using var form = new PairForm();
        form.Show();
        // Code entry mode is chosen before typing, and the code is entered in lower case, so
        // pairing must not depend on the case the code was issued in.
        AppHome.Field<RoundedButton>(form, "_codeModeButton").PerformClick();
        AppHome.Field<TextBox>(form, "_codeBox").Text = code.ToLowerInvariant();
        AppHome.Field<RoundedButton>(form, "_primaryButton").PerformClick();

        // Pairing finishes asynchronously, so messages are pumped until the form sets Result; the
        // assertion fails if that never happens.
        Assert.True(AppHome.PumpUntil(() => form.Result != null));
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(form.Result!.DeviceToken, TokenStore.LoadToken());
        var config = TokenStore.LoadConfig()!;
        // All six saved config fields are compared as one tuple, so a mismatch shows every value
        // at once.
        Assert.Equal((server.Url, "room", "room_op2", "Operatory 2", "Bright Smile Dental", form.Result.Device.Id),
            (config.BaseUrl, config.Role, config.RoomId, config.RoomName, config.OfficeName, config.DeviceId));
        // The saved token is the server's live one.
        Assert.Equal(form.Result.Device.Id, server.Call("GET", "/api/device/state", token: TokenStore.LoadToken())!
            .Value.GetProperty("device").GetProperty("id").GetString());
    }

    [Fact]
    public void APushedSignalChangesTheStateAndTheTrayBadgeOfAPairedStation()
    {
        using var home = new AppHome();
        // PairApp saves a token and config where the app reads them, so the context below starts
        // already paired as room room_op1.
        server.PairApp("room", "room_op1");
        using var context = new TrayApplicationContext(LocalSettings.Load(out _), false, new UpdateService());
        var state = AppHome.Field<AppState>(context, "_state");
        var tray = AppHome.Field<NotifyIcon>(context, "_trayIcon");
        // The baseline is taken only once the first snapshot has named the office and the tray has
        // left its not-paired text.
        Assert.True(AppHome.PumpUntil(() => state.Office.Id == "off_brightsmile" && tray.Text != Strings.Tray_StatusNotPaired));
        // Every later check is relative to this count, so signals left on the shared server by
        // other tests don't change the outcome; null means no confirmed room.
        var before = state.TrayBadgeCount(null);

        // A second device, signed to member mem_gomez, sends the signal, so it reaches this
        // station as a push from elsewhere.
        var gomez = server.DeviceToken("member", null, "mem_gomez");
        string? id = null;
        try
        {
            // A step-out signal for room_op2 with no recipients; the test expects this room_op1
            // station to count it, raising the badge by exactly one.
            id = server.Call("POST", "/api/signals",
                new { roomId = "room_op2", typeId = "typ_stepout", recipientIds = Array.Empty<string>(), note = (string?)null },
                gomez)!.Value.GetProperty("id").GetString()!;
            Assert.True(AppHome.PumpUntil(() => tray.Text == Strings.Tray_StatusWaitingCount(before + 1)));
            Assert.Contains(state.Signals, s => s.Id == id && s.Status == "waiting");
            Assert.Equal(before + 1, state.TrayBadgeCount(null));
            Assert.Same(TrayIconFactory.Get(before + 1), tray.Icon);
        }
        finally
        {
            // The cancel runs even when an assertion failed, so the signal doesn't stay waiting
            // and shift other tests' baselines.
            if (id != null) server.Call("PATCH", "/api/signals/" + id, new { action = "cancel" }, gomez);
        }
        // After the cancel the signal must leave the state and the icon must return to the one for
        // the baseline count.
        Assert.True(AppHome.PumpUntil(() => state.Signals.All(s => s.Id != id) && tray.Icon == TrayIconFactory.Get(before)));
    }

    /// <summary>
    /// A shared computer counts nothing until someone is signed in and has confirmed the room
    /// they stand in; then only that person's queue in that room.
    /// </summary>
    [Theory]
    [InlineData(null, "room_a", 0)]
    [InlineData("lee", null, 0)]
    [InlineData("lee", "room_a", 1)]
    [InlineData("lee", "room_b", 2)]
    public void SharedModeBadgeCountsTheSignedInPersonsQueueInTheConfirmedRoom(string? signedIn, string? room, int expected)
    {
        // The shared role makes TrayBadgeCount depend on who is signed in and on the room passed
        // in.
        var state = new AppState { Pairing = new PairingConfig { Role = "shared" } };
        Signal For(string roomId, params string[] recipients) =>
            new() { Id = Guid.NewGuid().ToString("N"), RoomId = roomId, TypeId = "t", Status = "waiting", RecipientIds = [.. recipients] };
        // In room_b lee gets the no-recipient signal as a provider plus the one naming lee, giving
        // 2; in room_a only the signal naming lee counts, giving 1; the gomez-only one never
        // counts for lee.
        state.ApplySnapshot(new StateResponse
        {
            Members = [new Member { Id = "lee", Department = "provider" }],
            SignalTypes = [new SignalType { Id = "t" }],
            Signals = [For("room_a", "lee"), For("room_b"), For("room_b", "lee"), For("room_a", "gomez")],
            Device = new Device { Role = "shared", SignedInMemberId = signedIn },
        });

        // With nobody signed in, or with no room passed, the count is 0 even though matching
        // signals exist.
        Assert.Equal(expected, state.TrayBadgeCount(room));
    }

    /// <summary>
    /// Done never counts; an acknowledged signal belongs only to who acknowledged it, whatever its
    /// recipients; a waiting one with recipients needs "me" among them regardless of shift; one
    /// with none needs both on-shift and provider.
    /// </summary>
    [Theory]
    [InlineData("done", null, new[] { "me" }, true, true, false)]
    [InlineData("acknowledged", "me", new[] { "other" }, true, true, true)]
    [InlineData("acknowledged", "other", new[] { "me" }, true, true, false)]
    [InlineData("waiting", null, new[] { "me" }, false, false, true)]
    [InlineData("waiting", null, new[] { "other" }, true, true, false)]
    [InlineData("waiting", null, new string[0], true, true, true)]
    [InlineData("waiting", null, new string[0], false, true, false)]
    [InlineData("waiting", null, new string[0], true, false, false)]
    public void PersonalQueueTakesRecipientsOrOnShiftProvidersAndAcknowledgedOnesForTheirTaker(
        string status, string? acknowledgedBy, string[] recipients, bool onShift, bool provider, bool expected)
    {
        var signal = new Signal { Status = status, AcknowledgedBy = acknowledgedBy, RecipientIds = [.. recipients] };
        Assert.Equal(expected, signal.InPersonalQueue("me", onShift, provider));
    }

    /// <summary>
    /// Errors carry the status and the body's error code (http_&lt;status&gt; without one); a 401
    /// reports a revoked token only when the call sent one.
    /// </summary>
    [Theory]
    [InlineData("", "not-a-token", 401, "unauthorized", 1)]
    [InlineData("", null, 401, "unauthorized", 0)]
    [InlineData("/elsewhere", "not-a-token", 404, "http_404", 0)]
    public void ApiErrorsMapToStatusAndCode(string pathPrefix, string? token, int status, string code, int revokedCalls)
    {
        // Counts calls to OnDeviceTokenRevoked, so the rows can tell a 401 with a token from one
        // without.
        var revoked = 0;
        // The "/elsewhere" prefix makes the stub answer 404; with no error code in the body the
        // code falls back to http_404, and the revoked callback stays at 0 because the status
        // isn't 401.
        using var api = new ApiClient(server.Url + pathPrefix, token) { OnDeviceTokenRevoked = () => revoked++ };
        // GetStateAsync is waited on synchronously so Assert.Throws can catch the ApiException it
        // raises.
        var error = Assert.Throws<ApiException>(() => api.GetStateAsync().GetAwaiter().GetResult());
        Assert.Equal((status, code, revokedCalls), (error.StatusCode, error.ErrorCode, revoked));
    }
}
