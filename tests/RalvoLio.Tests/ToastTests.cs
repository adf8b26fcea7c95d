/*
 * Drives the tray app against the shared stub server and checks which signals raise desktop toasts
 * and what those toasts show, carry and do. Each test builds a fresh AppHome, pairs a device with
 * Start, sends signals from a second member's device token with Send, and polls
 * ToastNotificationManagerCompat.Shown through WaitForToast. Every sent id is recorded in _sent,
 * and Clear marks those ids done in finally, because the server state outlives each test.
 */
using System.Net.Http;
using Microsoft.Toolkit.Uwp.Notifications;
using RalvoLio.Windows;
using RalvoLio.Windows.Api;
using RalvoLio.Windows.Services;

namespace RalvoLio.Tests;

/// <summary>Toasts with quick actions, through the toast centre stand-in.</summary>
[Collection("server")]
public class ToastTests(StubServer server)
{
    /// <summary>
    /// Ids of the signals this test sent. xUnit builds a new instance for each test, so the list
    /// holds one test's signals only.
    /// </summary>
    private readonly List<string> _sent = [];

    [Fact]
    public void SignalForTheMemberToastsAndItsDoneButtonClearsItOnTheServer()
    {
        using var home = new AppHome();
        using var context = Start("member", null, "mem_lee", out var state);
        var gomez = server.DeviceToken("member", null, "mem_gomez");
        try
        {
            var id = Send(gomez, "room_op2", "typ_seated", "X-rays");
            // A signal addressed to the paired member raises a toast tagged from its id. Its first
            // line starts with the room name, and its second joins the sender and the note.
            var toast = WaitForToast(id);
            Assert.StartsWith("Operatory 2 · ", toast.Lines[0]);
            Assert.Equal("Maria Gomez · X-rays", toast.Lines[1]);
            Assert.Equal(new[] { Strings.Common_OnMyWay, Strings.Common_Done }, toast.Buttons.Select(b => b.Content));

            // Button index 1 is Done, the second button checked above. Activating it must clear
            // the signal from the personal queue, from the server's active list and from Shown.
            ToastNotificationManagerCompat.Activate(toast.Tag, 1);
            Assert.True(AppHome.PumpUntil(() => !state.PersonalQueue("mem_lee").Any(s => s.Id == id)));
            var active = server.Call("GET", "/api/device/state", token: gomez)!.Value.GetProperty("signals");
            Assert.DoesNotContain(active.EnumerateArray(), s => s.GetProperty("id").GetString() == id);
            Assert.DoesNotContain(ToastNotificationManagerCompat.Shown, t => t.Tag == toast.Tag);

            // Acknowledged by someone else, the toast goes.
            var other = Send(gomez, "room_op2", "typ_stepout", null);
            // A second signal is acknowledged from the sender's device rather than through the
            // toast, so its toast must go on the server's update alone.
            WaitForToast(other);
            server.Call("PATCH", "/api/signals/" + other, new { action = "acknowledge" }, gomez);
            Assert.True(AppHome.PumpUntil(() => !ToastNotificationManagerCompat.Shown.Any(t => t.Tag == Tag(other))));
        }
        finally { Clear(gomez); }
    }

    [Theory]
    [InlineData("disabled")]
    [InlineData("dnd")]
    [InlineData("other room")]
    [InlineData("no member")]
    public void NoToastWhenTheMemberCannotBeAlerted(string reason)
    {
        using var home = new AppHome();
        // Each reason maps to a pairing role. "other room" is a shared station, "no member" is a
        // room computer on room_op1, and "disabled" and "dnd" are the member pairing itself.
        var role = reason switch { "other room" => "shared", "no member" => "room", _ => "member" };
        using var context = Start(role, role == "room" ? "room_op1" : null, role == "member" ? "mem_lee" : null, out var state);
        var gomez = server.DeviceToken("member", null, "mem_gomez");
        try
        {
            // Alerts are switched off or status set to dnd on the server. The assertion below
            // waits until the app's copy reflects exactly that reason's change before any signal
            // is sent.
            if (reason == "disabled") server.Call("POST", "/stub/members/mem_lee", new { alerts = new { enabled = false, sound = "bell" } });
            if (reason == "dnd") server.Call("POST", "/stub/members/mem_lee", new { status = "dnd" });
            if (role == "shared") SignInAndConfirmRoom(context, state, "room_op1");
            Assert.True(AppHome.PumpUntil(() =>
                state.MemberById("mem_lee") is { } m && (m.Alerts.Enabled == (reason != "disabled")) && (m.Status == "dnd") == (reason == "dnd")));

            // The shared station sends to room_op2, which is not the room it confirms. The other
            // roles send to room_hyg1.
            var id = Send(gomez, role == "shared" ? "room_op2" : "room_hyg1", "typ_stepout", null);
            // The app toasts (or not) before it stores the signal.
            Assert.True(AppHome.PumpUntil(() => state.Signals.Any(s => s.Id == id)));
            Assert.DoesNotContain(ToastNotificationManagerCompat.Shown, t => t.Tag == Tag(id));

            // The same shared station does toast its confirmed room's signals.
            if (role == "shared") WaitForToast(Send(gomez, "room_op1", "typ_stepout", null));
        }
        finally
        {
            // This restores the member's server defaults, because later tests on the shared server
            // expect an available member with alerts on.
            server.Call("POST", "/stub/members/mem_lee", new { status = "available", alerts = new { enabled = true, sound = "default" } });
            Clear(gomez);
        }
    }

    [Fact]
    public void RoomComputerToastsOnceWhenItsSignalIsAcknowledgedAndOnceWhenDone()
    {
        using var home = new AppHome();
        using var context = Start("room", "room_op1", null, out var state);
        var gomez = server.DeviceToken("member", null, "mem_gomez");
        var lee = server.DeviceToken("member", null, "mem_lee");
        // Shown entries persist between tests, so leftover room toasts are removed first and the
        // waits below can only match new ones.
        ToastNotificationManagerCompat.History.Remove("rm-ack");
        ToastNotificationManagerCompat.History.Remove("rm-done");
        try
        {
            var id = Send(gomez, "room_op1", "typ_urgent", null);
            server.Call("PATCH", "/api/signals/" + id, new { action = "acknowledge" }, lee);
            // The room computer's acknowledge toast has the fixed tag rm-ack, and its second line
            // names who is coming to which room.
            Assert.Equal(Strings.Toast_ComingToRoom("Dr. Lee", "Operatory 1"), WaitForToast("rm-ack", tagged: true).Lines[1]);

            // A repeated update is no second event; the done toast after it shows it was handled.
            ToastNotificationManagerCompat.History.Remove("rm-ack");
            server.Call("PATCH", "/api/signals/" + id, new { action = "acknowledge" }, lee);
            server.Call("PATCH", "/api/signals/" + id, new { action = "done" }, lee);
            var done = WaitForToast("rm-done", tagged: true);
            Assert.Equal(new[] { Strings.Toast_AllSet("Operatory 1"), Strings.Toast_ClearedManually }, done.Lines);
            // rm-ack was removed before the repeated acknowledge, so its absence shows that the
            // repeat raised no second toast.
            Assert.DoesNotContain(ToastNotificationManagerCompat.Shown, t => t.Tag == "rm-ack");
        }
        finally { Clear(gomez); }
    }

    /// <summary>
    /// The second id holds ';', '=' and '%' to check that button arguments survive ToastArguments
    /// parsing. Each sound setting maps to the expected shown sound, and "none" maps to silent.
    /// </summary>
    [Theory]
    [InlineData("sig_plain", "bell", "ms-winsoundevent:Notification.Mail")]
    [InlineData("sig;a=b%3Bc", "none", "silent")]
    [InlineData("sig_x", "default", "ms-winsoundevent:Notification.IM")]
    public void ButtonsCarryTheirActionAndSignalAndTheSoundFollowsTheMember(string id, string sound, string shown)
    {
        using var home = new AppHome();
        using var toasts = new ToastService(() => null);
        // The service is driven directly, without a tray context, with toasts enabled and the
        // row's sound.
        toasts.ShowNewSignal(new Signal { Id = id }, "Operatory 1", "Ready", null, new DesktopToastPreferences(true, sound));
        var toast = ToastNotificationManagerCompat.Shown.Last(t => t.Tag == Tag(id));
        Assert.Equal(shown, toast.Sound);
        // Both buttons must parse back to the same signalId, with the actions acknowledge then
        // done in that order.
        Assert.Equal(new[] { "acknowledge", "done" }, toast.Buttons.Select(b =>
        {
            var args = ToastArguments.Parse(b.Arguments);
            Assert.True(args.TryGetValue("signalId", out var signalId));
            Assert.Equal(id, signalId);
            return args.TryGetValue("action", out var action) ? action : null;
        }));
        toasts.DismissSignalToast(id);
        Assert.DoesNotContain(ToastNotificationManagerCompat.Shown, t => t.Tag == Tag(id));
    }

    /// <summary>A device paired on the server, started as a paired computer starts.</summary>
    private TrayApplicationContext Start(string role, string? roomId, string? memberId, out AppState state)
    {
        server.PairApp(role, roomId, memberId);
        var context = new TrayApplicationContext(LocalSettings.Load(out _), false, new UpdateService());
        // The out parameter cannot be captured by the lambda below, so the state is also copied
        // into the local s.
        var s = state = AppHome.Field<AppState>(context, "_state");
        // Waiting for the first member list means the app has loaded its snapshot before any
        // signal is sent.
        Assert.True(AppHome.PumpUntil(() => s.Members.Count > 0));
        return context;
    }

    /// <summary>Signs mem_lee in on this shared station and picks its room, as the station does.</summary>
    private void SignInAndConfirmRoom(TrayApplicationContext context, AppState state, string roomId)
    {
        var api = AppHome.Field<ApiClient>(context, "_api");
        // The ticket request is awaited with .Result. The stub then approves it for mem_lee, as an
        // approval on another device would.
        var ticket = api.SignInRequestAsync().Result.Ticket;
        server.Call("POST", "/stub/sign-in/approve", new { ticket, memberId = "mem_lee" });
        Assert.True(AppHome.PumpUntil(() => state.SignedInMemberId == "mem_lee"));
        // Confirming the room makes the station toast that room's signals, which the shared case
        // checks last.
        AppHome.Field<LocalSettings>(context, "_settings").ConfirmFlexibleRoom("mem_lee", roomId);
    }

    private string Send(string token, string roomId, string typeId, string? note)
    {
        // Every signal goes only to mem_lee, and the server-assigned id is returned.
        var id = server.Call("POST", "/api/signals",
            new { roomId, typeId, recipientIds = new[] { "mem_lee" }, note }, token)!.Value.GetProperty("id").GetString()!;
        _sent.Add(id);
        return id;
    }

    private void Clear(string token)
    {
        // Signals already marked done make the PATCH throw HttpRequestException. That is swallowed
        // so the remaining ids are still cleared.
        foreach (var id in _sent)
            try { server.Call("PATCH", "/api/signals/" + id, new { action = "done" }, token); }
            catch (HttpRequestException) { } // already cleared
    }

    private static ShownToast WaitForToast(string id, bool tagged = false)
    {
        // With tagged set, the argument is already a full tag, such as "rm-done", and is not built
        // from a signal id.
        var tag = tagged ? id : Tag(id);
        Assert.True(AppHome.PumpUntil(() => ToastNotificationManagerCompat.Shown.Any(t => t.Tag == tag)), "no toast " + tag);
        // Last picks the most recent toast with that tag when an earlier one is still in Shown.
        return ToastNotificationManagerCompat.Shown.Last(t => t.Tag == tag);
    }

    /// <summary>
    /// This builds the tag the app is expected to use. Ids longer than 16 characters are cut, so a
    /// 20-character id keeps its first 16, and "sig_x" becomes "sig-sig_x".
    /// </summary>
    private static string Tag(string signalId) => "sig-" + (signalId.Length > 16 ? signalId.Substring(0, 16) : signalId);
}
