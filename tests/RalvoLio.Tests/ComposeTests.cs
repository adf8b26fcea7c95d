/*
 * Drives the tray app end to end against the shared stub server. Each UI test pairs a fresh app
 * folder as a room, shared or member device, starts the app's context, opens its popup and works
 * its controls as a user would. It then checks the app's sent queue and the signals the server
 * reports. Helpers walk the popup's control tree depth first, pump the WinForms queue until a
 * condition holds, and pick a signal type with no active signal in the target room so the server
 * does not refuse the send as a duplicate. The static tests check how send errors map to shown
 * text and how the check list treats header and dimmed rows.
 */
using System.Net.Http;
using RalvoLio.Windows;
using RalvoLio.Windows.Api;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;

namespace RalvoLio.Tests;

/// <summary>
/// Every class in the "server" collection gets the same StubServer instance, and the assembly
/// attribute makes tests run one at a time.
/// </summary>
[Collection("server")]
public class ComposeTests(StubServer server)
{
    [Fact]
    public void RoomComputerSendsASignalToAMemberAndItLandsInSent()
    {
        // AppHome must exist before StartPaired, because it points XDG_CONFIG_HOME at a new folder
        // and installs the WinForms context the app posts to. Using declarations dispose in
        // reverse order, so the app context is disposed before the folder is deleted.
        using var home = new AppHome();
        using var context = StartPaired("room", "room_hyg1", out var popup, out var state);
        // The list is filled only after the app has loaded state from the server, so the test
        // waits up to 15 seconds for it to have rows.
        var list = Wait(() => Find<GroupedCheckList>(popup) is { Items.Count: > 0 } l ? l : null);

        var free = PickFreeType(popup, state, "room_hyg1");
        // Single throws if no row, or more than one row, starts with the name, so an ambiguous
        // list also fails the test.
        var gomez = Enumerable.Range(0, list.Items.Count).Single(i => list.Items[i].ToString()!.StartsWith("Maria Gomez"));
        list.SetItemChecked(gomez, true);
        var note = "compose note " + Guid.NewGuid().ToString("N");
        // Shift+Tab from the list goes back into the empty note field, whose editor takes the keys.
        list.Focus();
        popup.SelectNextControl(list, false, true, true, true);
        var field = Find<RoundedTextField>(popup)!;
        // Focus is checked on the TextBox inside the rounded field, because that inner editor is
        // what takes the keys.
        Assert.True(Find<TextBox>(field)!.Focused);
        field.Text = note;
        SendButton(popup).PerformClick();

        // The send completes asynchronously, so the queue is polled while pumping messages until
        // the posted result lands.
        Assert.True(AppHome.PumpUntil(() => state.SentQueue().Any(s => s.Note == note)));
        var sent = state.SentQueue().Single(s => s.Note == note);
        Assert.Equal(new[] { "mem_gomez" }, sent.RecipientIds);
        Assert.Equal(free.Id, sent.TypeId);
        // Another device sees it on the server.
        var other = server.DeviceToken("member", memberId: "mem_gomez");
        var onServer = server.Call("GET", "/api/device/state", null, other)!.Value.GetProperty("signals").EnumerateArray()
            .Single(s => s.GetProperty("id").GetString() == sent.Id);
        Assert.Equal("room_hyg1", onServer.GetProperty("roomId").GetString());
        Assert.Equal(note, onServer.GetProperty("note").GetString());
        // The note is cleared, the choice kept.
        Assert.True(AppHome.PumpUntil(() => Find<RoundedTextField>(popup)?.Text == ""));
        var rebuilt = Find<GroupedCheckList>(popup)!;
        // The old index is reused on the rebuilt list, so this also checks that the rebuilt rows
        // keep their order.
        Assert.True(rebuilt.GetItemChecked(gomez));
        popup.Hide();
    }

    [Fact]
    public void SharedComputerSendsOnlyOnceARoomIsConfirmed()
    {
        using var home = new AppHome();
        using var context = StartPaired("shared", null, out var popup, out var state, out var token);
        // Once connected, the phone approves this computer's sign-in.
        Assert.True(AppHome.PumpUntil(() => state.Office.Id.Length > 0, 15000));
        var ticket = server.Call("POST", "/api/device/sign-in/requests", null, token)!.Value.GetProperty("ticket").GetString();
        // The stub's approve endpoint plays the phone, approving the ticket for the given member.
        server.Call("POST", "/stub/sign-in/approve", new { ticket, memberId = "mem_park" });
        // Wait returns the list only once the app reports the approved member as signed in.
        Wait(() => state.SignedInMemberId == "mem_park" ? Find<GroupedCheckList>(popup) : null);
        SendBeforeARoomIsRefused(popup, token);
        Assert.Empty(state.SentQueue());

        // Once a room is confirmed, the error goes and the send is for that room.
        AppHome.Field<LocalSettings>(context, "_settings").ConfirmFlexibleRoom("mem_park", "room_op1");
        popup.RebuildUi();
        Assert.DoesNotContain(Strings.Error_PickRoomFirst, AppHome.Texts(popup));
        var free = PickFreeType(popup, state, "room_op1");
        SendButton(popup).PerformClick();
        // Here SentQueue is filtered to the confirmed room, and the requester must be the member
        // who signed in.
        Assert.True(AppHome.PumpUntil(() => state.SentQueue("room_op1").Any(s => s.TypeId == free.Id && s.RequesterId == "mem_park")));
        popup.Hide();
    }

    [Fact]
    public void MemberComputerSendsForTheRoomItPicks()
    {
        using var home = new AppHome();
        // A member device is paired to its member, so no sign-in step is needed before sending.
        using var context = StartPaired("member", null, out var popup, out var state, out var token, memberId: "mem_lee");
        var list = Wait(() => Find<GroupedCheckList>(popup) is { Items.Count: > 0 } l ? l : null);
        SendBeforeARoomIsRefused(popup, token);

        // The room picker is the combo box that lists the room name. PickFreeType sets a different
        // combo box: the first one found in the tree.
        var rooms = All(popup).OfType<ThemedComboBox>().Single(b => b.Items.Contains("Operatory 2"));
        rooms.SelectedIndex = rooms.Items.IndexOf("Operatory 2");
        Assert.True(AppHome.PumpUntil(() => !AppHome.Texts(popup).Contains(Strings.Error_PickRoomFirst)));
        var free = PickFreeType(popup, state, "room_op2");
        list = Find<GroupedCheckList>(popup)!;
        foreach (var name in new[] { "Maria Gomez", "Sam Carter" })
            list.SetItemChecked(Enumerable.Range(0, list.Items.Count).Single(i => list.Items[i].ToString()!.StartsWith(name)), true);
        var note = "member send " + Guid.NewGuid().ToString("N");
        Find<RoundedTextField>(popup)!.Text = note;
        SendButton(popup).PerformClick();

        Assert.True(AppHome.PumpUntil(() => state.SentQueue().Any(s => s.Note == note)));
        var onServer = server.Call("GET", "/api/device/state", null, token)!.Value.GetProperty("signals").EnumerateArray()
            .Single(s => s.GetProperty("note").GetString() == note);
        Assert.Equal("room_op2", onServer.GetProperty("roomId").GetString());
        Assert.Equal("mem_lee", onServer.GetProperty("requesterId").GetString());
        Assert.Equal(free.Id, onServer.GetProperty("typeId").GetString());
        // Sorting descending makes the check independent of the order the server returns the ids.
        // The two ids sort in the expected order here.
        Assert.Equal(new[] { "mem_gomez", "mem_carter" },
            onServer.GetProperty("recipientIds").EnumerateArray().Select(r => r.GetString()).OrderByDescending(r => r));
        popup.Hide();
    }

    /// <summary>
    /// SendErrorText is static, so these cases need no running app. Each known code, paired with
    /// its status, maps to its own string key.
    /// </summary>
    [Theory]
    [InlineData(409, "duplicate_active", "Error_DuplicateActive")]
    [InlineData(403, "sign_in_required", "Error_SignInRequired")]
    [InlineData(422, "department_empty", "Error_DepartmentEmpty")]
    [InlineData(403, "type_not_allowed", "Error_TypeNotAllowed")]
    public void EachRefusalShowsItsText(int status, string code, string key) =>
        Assert.Equal(Strings.Get(key), PopupForm.SendErrorText(new ApiException(status, code)));

    [Fact]
    public void OtherRefusalsShowTheirCodeAndNoServerSaysSo()
    {
        Assert.Equal(Strings.Error_CouldntSend("room_not_found"), PopupForm.SendErrorText(new ApiException(404, "room_not_found")));
        // A known code with a different status falls back to the generic text, so the mapping
        // depends on both status and code.
        Assert.Equal(Strings.Error_CouldntSend("duplicate_active"), PopupForm.SendErrorText(new ApiException(403, "duplicate_active")));
        // An HttpRequestException means no response came back, and it gives the unreachable-server
        // text instead of a code.
        Assert.Equal(Strings.Error_CouldntReachServer, PopupForm.SendErrorText(new HttpRequestException("refused")));
    }

    [Fact]
    public void HeaderAndDimmedRowsAreNeverChecked()
    {
        // Rows are indexed as 0 for the header, 1 for the plain row and 2 for the dimmed row.
        using var list = new GroupedCheckList();
        list.AddHeader("Dentists", Color.Blue);
        list.AddRow("Dr. Lee", Color.Blue, dimmed: false, isChecked: false);
        list.AddRow("Dr. Patel", Color.Blue, dimmed: true, isChecked: true);
        // A dimmed row added as checked still reads as unchecked.
        Assert.False(list.GetItemChecked(2));
        // Checking all three rows takes effect only on the plain row.
        for (var i = 0; i < 3; i++) list.SetItemChecked(i, true);
        Assert.False(list.GetItemChecked(0));
        Assert.True(list.GetItemChecked(1));
        Assert.False(list.GetItemChecked(2));
    }

    private TrayApplicationContext StartPaired(string role, string? roomId, out PopupForm popup, out AppState state) =>
        StartPaired(role, roomId, out popup, out state, out _);

    /// <summary>Pairs this app folder as a new device and starts the app as Program does.</summary>
    private TrayApplicationContext StartPaired(string role, string? roomId, out PopupForm popup, out AppState state, out string token,
        string? memberId = null)
    {
        // Pairing runs before the settings load, so the app starts as an already paired device.
        token = server.PairApp(role, roomId, memberId).Token;
        var settings = LocalSettings.Load(out var fromScratch);
        // fromScratch tells MigrateDesktopDefaults whether Load found no existing settings.
        settings.MigrateDesktopDefaults(fromScratch);
        var context = new TrayApplicationContext(settings, false, new UpdateService());
        popup = AppHome.Field<PopupForm>(context, "_popup");
        state = AppHome.Field<AppState>(context, "_state");
        popup.KeepOpen = true;
        popup.ShowNearTray();
        return context;
    }

    /// <summary>Picks a type with no active signal in the room, so the send is not a duplicate.</summary>
    private static SignalType PickFreeType(PopupForm popup, AppState state, string roomId)
    {
        // First throws if every active type already has an active signal in the room. The index is
        // taken in ActiveTypes, so it matches only while the combo box lists the active types in
        // that same order.
        var free = state.ActiveTypes().First(t => !state.OrderedQueue().Any(s => s.RoomId == roomId && s.TypeId == t.Id));
        Find<ThemedComboBox>(popup)!.SelectedIndex = state.ActiveTypes().FindIndex(t => t.Id == free.Id);
        return free;
    }

    private static T Wait<T>(Func<T?> find) where T : class
    {
        T? found = null;
        // The value found is captured inside the condition, so the last successful call is
        // returned. A 15-second timeout fails the test through Assert.True.
        Assert.True(AppHome.PumpUntil(() => (found = find()) != null, 15000));
        return found!;
    }

    /// <summary>
    /// Search is depth first in pre-order: each child is taken if it is a T, or else its subtree is
    /// searched. Evaluation is lazy, so it stops at the first match.
    /// </summary>
    private static T? Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c as T ?? Find<T>(c)).FirstOrDefault(c => c != null);

    /// <summary>With no room yet: the notice, then Send says to pick a room, and nothing is posted.</summary>
    private void SendBeforeARoomIsRefused(PopupForm popup, string token)
    {
        Assert.Contains(Strings.Flexible_ChooseBeforeSending, AppHome.Texts(popup));
        var before = SignalCount(token);
        SendButton(popup).PerformClick();
        Assert.True(AppHome.PumpUntil(() => AppHome.Texts(popup).Contains(Strings.Error_PickRoomFirst)));
        // The result is ignored. This pump only gives any stray post 300 milliseconds to reach the
        // server before the count is compared.
        AppHome.PumpUntil(() => false, 300);
        Assert.Equal(before, SignalCount(token));
    }

    private static RoundedButton SendButton(Control root) =>
        All(root).OfType<RoundedButton>().Single(b => b.Text == Strings.Compose_SendSignal);

    /// <summary>
    /// Yields each control and then its descendants, in pre-order. The root itself is not included.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Counts every signal the server's state shows to that device token.
    /// </summary>
    private int SignalCount(string token) =>
        server.Call("GET", "/api/device/state", null, token)!.Value.GetProperty("signals").GetArrayLength();
}
