/*
 * Tests the Received and Sent queues at three levels: a live run in which another device's signal
 * appears in the popup and its Done click clears it on the server, a pure AppState check of
 * ordering and per-member filtering, and a lone QueuePanel whose drawn buttons are clicked. A
 * panel records each row's button rectangles in _hitZones while it paints. The helpers therefore
 * read _hitZones and _rows through AppHome.Field, and click the centre of a rectangle by calling
 * the protected OnMouseClick through reflection. WaitForRow pumps until the current Received panel
 * has painted a zone for the signal, because the popup builds new panels and an earlier panel
 * reference can go stale.
 */
using System.Net.Http;
using System.Reflection;
using RalvoLio.Windows;
using RalvoLio.Windows.Api;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;
using HitZone = (System.Drawing.Rectangle WaitingButton, System.Drawing.Rectangle Done, string Id, string Status, bool Cancel);

namespace RalvoLio.Tests;

/// <summary>The station's Received and Sent queues and their actions.</summary>
[Collection("server")]
public class QueueTests(StubServer server)
{
    [Fact]
    public void PushedSignalShowsInReceivedAndItsDoneClickClearsItOnTheServer()
    {
        using var home = new AppHome();
        // Paired as member mem_lee, whom the signal below names as its recipient.
        server.PairApp("member", memberId: "mem_lee");
        using var context = new TrayApplicationContext(LocalSettings.Load(out _), false, new UpdateService());
        var state = AppHome.Field<AppState>(context, "_state");
        var popup = AppHome.Field<PopupForm>(context, "_popup");
        // Members arrive with the first snapshot, so their presence shows the state has loaded.
        Assert.True(AppHome.PumpUntil(() => state.Members.Count > 0));
        // Opened as the tray menu's first item (Open) opens it.
        AppHome.Field<NotifyIcon>(context, "_trayIcon").ContextMenuStrip!.Items[0].PerformClick();
        Assert.True(AppHome.PumpUntil(() => popup.Visible));

        var gomez = server.DeviceToken("member", null, "mem_gomez");
        string? id = null;
        try
        {
            // Sent from mem_gomez's device to mem_lee, so it lands in lee's Received queue; the
            // row is expected to show the requester's name as its context text.
            id = server.Call("POST", "/api/signals",
                new { roomId = "room_hyg1", typeId = "typ_seated", recipientIds = new[] { "mem_lee" }, note = "X-rays" },
                gomez)!.Value.GetProperty("id").GetString()!;
            var (panel, row, zone) = WaitForRow(popup, id);
            Assert.Equal("Hygiene 1", row.RoomName);
            Assert.Equal(Strings.SignalTypeLabel(state.TypeById("typ_seated"), "dental"), row.TypeLabel);
            Assert.Equal(ColorTranslator.FromHtml("#2563EB"), row.TypeColor);
            Assert.Equal("Maria Gomez", row.ContextText);
            // The row's position must agree with the position AppState computes for the same
            // signal.
            Assert.Equal(state.QueuePosition(id), row.Position);

            // After the Done click the popup rebuilds, so success means a different live Received
            // panel without the row, and then the server's active list, as seen by the sending
            // device, is checked too.
            Click(panel, zone.Done);
            Assert.True(AppHome.PumpUntil(() => ReceivedPanel(popup) is { } p && p != panel && !Rows(p).Any(r => r.Signal.Id == id)));
            var active = server.Call("GET", "/api/device/state", token: gomez)!.Value.GetProperty("signals");
            Assert.DoesNotContain(active.EnumerateArray(), s => s.GetProperty("id").GetString() == id);

            // A stale copy of the cleared signal: its Done tells that it was already cleared.
            state.UpsertSignal(row.Signal);
            (panel, _, zone) = WaitForRow(popup, id);
            // Done on the re-inserted stale row goes to the server again, and the popup must
            // answer with the already-cleared message.
            Click(panel, zone.Done);
            Assert.True(AppHome.PumpUntil(() => AppHome.Texts(popup).Contains(Strings.Error_AlreadyCleared)));
        }
        finally
        {
            // Marks the signal done in case the test stopped before its Done click. Call throws
            // HttpRequestException on any non-success status, so the swallowed throw is the usual
            // case when the click already cleared it.
            popup.Hide();
            try { if (id != null) server.Call("PATCH", "/api/signals/" + id, new { action = "done" }, gomez); }
            catch (HttpRequestException) { } // already cleared
        }
    }

    [Fact]
    public void QueuesOrderByTypePriorityThenAgeAndKeepToTheirMember()
    {
        // One clock reading for every signal, so their ages differ by exact minutes.
        var now = DateTimeOffset.UtcNow;
        var state = new AppState();
        // gomez is this device's member and patel is off shift. urgent outranks ready (priority 10
        // against 2), and the done signal must appear in no queue.
        state.ApplySnapshot(new StateResponse
        {
            Members =
            [
                new Member { Id = "lee", Department = "provider" },
                new Member { Id = "patel", Department = "provider", OnShift = false },
                new Member { Id = "gomez", Department = "hygienist" },
            ],
            SignalTypes = [new SignalType { Id = "ready", Priority = 2 }, new SignalType { Id = "urgent", Priority = 10 }],
            Signals =
            [
                new Signal { Id = "old-ready", RoomId = "op1", TypeId = "ready", RequesterId = "gomez", CreatedAtUtc = now.AddMinutes(-9) },
                new Signal { Id = "new-urgent", RoomId = "op2", TypeId = "urgent", RecipientIds = ["gomez"], CreatedAtUtc = now.AddMinutes(-1) },
                new Signal { Id = "old-urgent", RoomId = "op1", TypeId = "urgent", RequesterId = "lee", RecipientIds = ["gomez"], CreatedAtUtc = now.AddMinutes(-5) },
                new Signal { Id = "new-ready", RoomId = "op2", TypeId = "ready", CreatedAtUtc = now },
                new Signal { Id = "taken", RoomId = "op2", TypeId = "ready", Status = "acknowledged", AcknowledgedBy = "lee", CreatedAtUtc = now.AddMinutes(-2) },
                new Signal { Id = "done", RoomId = "op1", TypeId = "urgent", Status = "done", CreatedAtUtc = now.AddMinutes(-20) },
            ],
            Device = new Device { MemberId = "gomez" },
        });

        // Higher priority first, and older first within a type: old-urgent (-5 min) before
        // new-urgent (-1), then old-ready (-9), taken (-2) and new-ready (0); the done signal is
        // dropped.
        Assert.Equal(["old-urgent", "new-urgent", "old-ready", "taken", "new-ready"], state.OrderedQueue().Select(s => s.Id));
        // Positions count from 1: old-ready is third in the ordered queue.
        Assert.Equal(3, state.QueuePosition("old-ready"));
        // A signal outside the queue has no position.
        Assert.Null(state.QueuePosition("done"));
        // Any-provider signals go to on-shift providers; an acknowledged one only to who took it.
        Assert.Equal(["old-ready", "taken", "new-ready"], state.PersonalQueue("lee").Select(s => s.Id));
        // patel is a provider but off shift, so no any-provider signal reaches them.
        Assert.Empty(state.PersonalQueue("patel"));
        // gomez is a hygienist, so only the two urgent signals that name gomez as a recipient
        // belong to gomez.
        Assert.Equal(["old-urgent", "new-urgent"], state.PersonalQueue("gomez").Select(s => s.Id));
        // The room argument narrows gomez's queue to op2's signal.
        Assert.Equal(["new-urgent"], state.PersonalQueue("gomez", "op2").Select(s => s.Id));
        // Sent: what this member asked for, plus this computer's own room's.
        Assert.Equal(["old-ready"], state.SentQueue().Select(s => s.Id));
        // As a room station for op2, Sent adds every queued op2 signal to gomez's own request,
        // kept in queue order.
        state.Pairing = new PairingConfig { Role = "room", RoomId = "op2" };
        Assert.Equal(["new-urgent", "old-ready", "taken", "new-ready"], state.SentQueue().Select(s => s.Id));
        // Narrowed to op1, only gomez's own request remains.
        Assert.Equal(["old-ready"], state.SentQueue("op1").Select(s => s.Id));
    }

    [Fact]
    public void ClicksOnTheDrawnButtonsRaiseTheirRowsEvents()
    {
        using var panel = new QueuePanel { Width = 360 };
        QueueRowData Row(string id, string status, bool sent) =>
            new() { Signal = new Signal { Id = id, Status = status }, RoomName = "Op", TypeLabel = "Ready", ShowActions = true, SentActions = sent };
        // One received waiting row, one received acknowledged row and one sent acknowledged row,
        // each showing its actions.
        panel.SetRows([Row("waiting", "waiting", false), Row("taken", "acknowledged", false), Row("mine", "acknowledged", true)]);
        var raised = new List<string>();
        panel.AcknowledgeClicked += id => raised.Add("acknowledge " + id);
        panel.DoneClicked += id => raised.Add("done " + id);
        panel.CancelClicked += id => raised.Add("cancel " + id);
        // Painting into a bitmap through the protected OnPaint fills _hitZones without showing the
        // panel.
        using (var bitmap = new Bitmap(panel.Width, panel.Height))
        using (var g = Graphics.FromImage(bitmap))
            typeof(QueuePanel).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(panel, [new PaintEventArgs(g, panel.ClientRectangle)]);
        var zones = Zones(panel);

        // The acknowledged row draws no "on my way" button, so only its done circle answers.
        foreach (var zone in zones) Click(panel, zone.WaitingButton);
        // A second pass clicks every Done circle, after the button pass above, which fixes the
        // order of the expected events.
        foreach (var zone in zones) Click(panel, zone.Done);
        // A point clicked outside every zone must raise nothing.
        Click(panel, new Rectangle(2, 2, 1, 1));
        // The waiting button acknowledges on the received row but cancels on the sent row, and
        // each row's Done raises done.
        Assert.Equal(["acknowledge waiting", "cancel mine", "done waiting", "done taken", "done mine"], raised);
    }

    private static (QueuePanel Panel, QueueRowData Row, HitZone Zone) WaitForRow(PopupForm popup, string id)
    {
        (QueuePanel, QueueRowData, HitZone)? found = null;
        Assert.True(AppHome.PumpUntil(() =>
        {
            // The panel records its buttons when it paints.
            if (ReceivedPanel(popup) is not { } panel || Zones(panel).FirstOrDefault(z => z.Id == id) is not { Id: not null } zone) return false;
            // Single also asserts that the panel holds exactly one row for the signal.
            found = (panel, Rows(panel).Single(r => r.Signal.Id == id), zone);
            return true;
        }), "no row " + id);
        return found!.Value;
    }

    /// <summary>
    /// Received is the panel whose empty state isn't the Sent one; disposed panels from earlier
    /// builds are skipped.
    /// </summary>
    private static QueuePanel? ReceivedPanel(Control root) =>
        Descendants(root).OfType<QueuePanel>().FirstOrDefault(p => !p.EmptyIsSent && !p.IsDisposed);

    /// <summary>
    /// Depth-first walk of every nested control, each parent listed before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    private static List<QueueRowData> Rows(QueuePanel panel) => AppHome.Field<List<QueueRowData>>(panel, "_rows");

    private static List<HitZone> Zones(QueuePanel panel) => AppHome.Field<List<HitZone>>(panel, "_hitZones");

    /// <summary>
    /// Clicks the rectangle's centre: a zone at (10, 20) sized 40 by 30 is clicked at (30, 35).
    /// </summary>
    private static void Click(QueuePanel panel, Rectangle r) =>
        typeof(QueuePanel).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(panel, [new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0)]);
}
