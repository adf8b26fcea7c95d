/*
 * Checks crash reporting end to end and in parts. A crash on the UI thread is recorded to a
 * pending file with the user's text scrubbed. The next start asks for consent in a dialog, and
 * Send moves the report through an outbox to the stub server. Other tests write the pending and
 * outbox files directly, replace the reporter's sender to see what a flush sends and keeps, check
 * that the wire validator accepts only the exact shape and values, and walk the scrubber's rules
 * for how long user texts stay held. The helpers answer the modal dialog from a timer, pump with
 * Idle raised, and build stored reports whose wire text is serialized from their own values.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalvoLio.Windows;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;

namespace RalvoLio.Tests;

/// <summary>Crash reporting with consent.</summary>
[Collection("server")]
public class CrashTests(StubServer server)
{
    /// <summary>
    /// CamelCase names match the layout the tests read from and write to the app's crash files.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// These paths are recomputed on each access under the current app folder, so they follow the
    /// folder each AppHome sets.
    /// </summary>
    private static string PendingFile => Path.Combine(TokenStore.AppDataDir, "crash-pending.json");
    private static string OutboxFile => Path.Combine(TokenStore.AppDataDir, "crash-outbox.json");

    [Fact]
    public void UiThreadCrashWithANoteOnScreenIsAskedAboutNextStartAndSentWithoutTheNote()
    {
        using var home = new AppHome();
        server.PairApp("room", "room_op1");
        // This member device token posts the signal whose note must be scrubbed, and it cancels
        // that signal at the end.
        var gomez = server.DeviceToken("member", null, "mem_gomez");
        // The note is unique to each run, so finding it anywhere in a report can only come from
        // this test.
        var note = $"Mr Delacroix {Guid.NewGuid():N} latex allergy";
        string? signalId = null;
        try
        {
            // The first context is disposed before the pending file is read and before the second
            // start, so the two contexts act as separate runs.
            using (var context = new TrayApplicationContext(LocalSettings.Load(out _), false, new UpdateService()))
            {
                var state = AppHome.Field<AppState>(context, "_state");
                var popup = AppHome.Field<PopupForm>(context, "_popup");
                Assert.True(AppHome.PumpUntil(() => state.Rooms.Count > 0));
                // A room and type with no active signal, so the send is not a duplicate.
                var (roomId, typeId) = state.Rooms.SelectMany(r => state.SignalTypes.Select(t => (r.Id, t.Id)))
                    .First(pair => !state.Signals.Any(s => (s.RoomId, s.TypeId) == pair));
                signalId = server.Call("POST", "/api/signals", new { roomId, typeId, recipientIds = Array.Empty<string>(), note },
                    gomez)!.Value.GetProperty("id").GetString();
                Assert.True(AppHome.PumpUntil(() => state.Signals.Any(s => s.Note == note)));
                // Clicking the first item of the tray menu should show the popup, which the next
                // line waits for.
                AppHome.Field<NotifyIcon>(context, "_trayIcon").ContextMenuStrip!.Items[0].PerformClick();
                Assert.True(AppHome.PumpUntil(() => popup.Visible));

                // The window throws as it paints, naming the note; the message dispatch hands it to
                // Application.ThreadException, whose handler (Start's) records it and exits the process.
                // Here the recording part runs alone.
                Exception? thrown = null;
                // The handler is declared before it is assigned so it can remove itself. It throws
                // only once, so later repaints succeed.
                PaintEventHandler paint = null!;
                paint = (_, _) =>
                {
                    popup.Paint -= paint;
                    throw new InvalidOperationException($"Row failed to draw \"{note}\"");
                };
                // This handler stands in for Start's: it records the crash under kind "crash" and
                // stores the exception so the pump can stop.
                ThreadExceptionEventHandler record = (_, e) => CrashReporter.Instance.Record("crash", thrown = e.Exception);
                Application.ThreadException += record;
                try
                {
                    popup.Paint += paint;
                    popup.Invalidate();
                    // Invalidate only queues a repaint, so the exception surfaces while the paint
                    // message is pumped.
                    Assert.True(AppHome.PumpUntil(() => thrown != null));
                }
                finally { Application.ThreadException -= record; }
                popup.Hide();
            }
            var stored = JsonDocument.Parse(File.ReadAllText(PendingFile)).RootElement;
            // The note is already gone from the pending file, so scrubbing happens when the crash
            // is recorded.
            Assert.DoesNotContain(note, stored.GetRawText());
            var id = stored.GetProperty("id").GetString();

            // The next start asks; the detail shows the report, and Send sends it.
            string? detail = null;
            // The timer starts before the second context, whose start opens the modal dialog. The
            // dialog's own loop then runs the timer's ticks.
            using var answer = Answer(Strings.Crash_Send, form => detail = form.Controls.OfType<TextBox>().Single().Text);
            using (new TrayApplicationContext(LocalSettings.Load(out _), false, new UpdateService()))
            {
                // The stub is queried on every call. A default JsonElement, whose kind is not
                // Object, means the report has not arrived yet.
                JsonElement Received() => server.Call("GET", "/stub/crash-reports")!.Value.EnumerateArray()
                    .FirstOrDefault(r => r.GetProperty("id").GetString() == id);
                Assert.True(PumpIdleUntil(() => Received().ValueKind == JsonValueKind.Object));
                // The detail shown in the dialog is exactly the stored wire text, and the server
                // received that same JSON.
                Assert.Equal(stored.GetProperty("wire").GetString(), detail);
                Assert.True(JsonElement.DeepEquals(JsonDocument.Parse(detail!).RootElement, Received()));
                Assert.DoesNotContain(note, Received().GetRawText());
                // The reason keeps the exception type and message, with the note replaced by the
                // placeholder.
                Assert.Equal($"System.InvalidOperationException: Row failed to draw \"{CrashScrub.Placeholder}\"",
                    Received().GetProperty("reason").GetString());
                Assert.Equal("queue", Received().GetProperty("context").GetProperty("screen").GetString());
                // A send the server accepts clears the outbox file, and the pending file is gone
                // as well.
                Assert.True(AppHome.PumpUntil(() => !File.Exists(OutboxFile)));
                Assert.False(File.Exists(PendingFile));
            }
        }
        finally
        {
            // The signal is cancelled so its room and type pair is free for later tests on the
            // shared server.
            if (signalId != null) server.Call("PATCH", "/api/signals/" + signalId, new { action = "cancel" }, gomez);
        }
    }

    [Fact]
    public void NotNowDeletesThePendingReport()
    {
        using var home = new AppHome();
        Assert.True(CrashQueueStorage.SavePending(PendingFile, Crash(DateTimeOffset.UtcNow), FileJson));
        var asked = false;
        using var answer = Answer(Strings.Crash_NotNow, _ => asked = true);
        using var context = new TrayApplicationContext(LocalSettings.Load(out _), false, new UpdateService());
        // Idle is raised while pumping because plain DoEvents never raises it. Not now must delete
        // the pending file without creating an outbox.
        Assert.True(PumpIdleUntil(() => asked && !File.Exists(PendingFile)));
        Assert.False(File.Exists(OutboxFile));
    }

    [Fact]
    public async Task FlushSendsFreshWellShapedReportsAndKeepsWhatWasNotAccepted()
    {
        using var home = new AppHome();
        var accepted = Crash(DateTimeOffset.UtcNow.AddDays(-6));
        var refused = Crash(DateTimeOffset.UtcNow);
        var offShape = JsonSerializer.SerializeToNode(Crash(DateTimeOffset.UtcNow), FileJson)!;
        offShape["extra"] = 1;
        var changed = Crash(DateTimeOffset.UtcNow);
        changed.Reason = "not what the wire says";
        JsonNode? Node(CrashReporter.PendingCrash crash) => JsonSerializer.SerializeToNode(crash, FileJson);
        Directory.CreateDirectory(TokenStore.AppDataDir);
        // The outbox holds five entries. The 6-day-old report and the fresh refused one are sent.
        // The 8-day-old report, the one with an extra field, and the one whose Reason no longer
        // matches its wire are not.
        File.WriteAllText(OutboxFile, new JsonArray(
            Node(accepted), Node(Crash(DateTimeOffset.UtcNow.AddDays(-8))), offShape, Node(changed), Node(refused)).ToJsonString());

        var sent = new List<string>();
        // Instance is shared across the process, so the replacement sender is reset in finally.
        // The sender reports back only the accepted id.
        CrashReporter.Instance.Sender = wires =>
        {
            sent.AddRange(wires);
            return Task.FromResult<IReadOnlyList<string>>([accepted.Id]);
        };
        try { await CrashReporter.Instance.FlushQueueAsync(); }
        finally { CrashReporter.Instance.Sender = null; }

        Assert.Equal([accepted.Wire, refused.Wire], sent);
        var kept = JsonSerializer.Deserialize<List<CrashReporter.PendingCrash>>(File.ReadAllText(OutboxFile), FileJson)!;
        // Only the sent but unaccepted report stays in the outbox. The old, off-shape and
        // mismatched entries are dropped.
        Assert.Equal([refused.Id], kept.Select(c => c.Id));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("id", "\"6f9619ff-8b86-11d0-b42d-00c04fc964ff\"")] // a version-1 GUID
    [InlineData("at", "\"2026-03-01T10:00:00.500Z\"")]
    [InlineData("kind", "\"oops\"")]
    [InlineData("reason", "\"\"")]
    [InlineData("app.channel", "\"nightly\"")]
    [InlineData("system.model", "\"arm64\"")]
    [InlineData("context.screen", "\"elsewhere\"")]
    [InlineData("context.uptimeMs", "-1")]
    [InlineData("context.lowMemory", "true")]
    [InlineData("extra", "1")]
    [InlineData("stack", null)] // missing
    [InlineData("stored.reason", null)] // the wire no longer matches the value it was built from
    public void IsCompleteAcceptsOnlyTheExactWireShapeAndValues(string? field, string? json)
    {
        // The time is 700 milliseconds past the second. Crash writes the wire time in whole
        // seconds, and that base wire must still be accepted, while the "at" case, which adds a
        // fraction, is refused.
        var crash = Crash(new DateTimeOffset(2026, 3, 1, 10, 0, 0, 700, TimeSpan.Zero));
        var wire = JsonNode.Parse(crash.Wire)!.AsObject();
        var path = field?.Split('.') ?? [];
        // A two-part name edits a field in a nested object, and a one-part name edits the top
        // level. A null value removes the field instead of setting it.
        var target = path.Length == 2 ? wire[path[0]] as JsonObject : wire;
        if (target != null && field != null)
        {
            if (json == null) target.Remove(path.Last());
            else target[path.Last()] = JsonNode.Parse(json);
        }
        // The expected values are read back from the wire, so only the shape and value rules can fail.
        string Text(string name) => wire[name]?.GetValue<string>() ?? "";
        var context = wire["context"]!;
        var complete = CrashWireSnapshot.IsComplete(wire.ToJsonString(), Text("id"), "windows", crash.At, Text("kind"),
            field == "stored.reason" ? "another reason" : Text("reason"), Text("stack"),
            context["screen"]!.GetValue<string>(), context["uptimeMs"]!.GetValue<int>());
        // Only the untouched wire (no field given) may pass. Every edit must make it incomplete.
        Assert.Equal(field == null, complete);
    }

    [Fact]
    public void ScrubCoversWhatIsShownWhatTheSessionShowedAndWhatWasRetired()
    {
        // The scrubber's state lasts the whole process, so a unique source keeps this test apart
        // from texts other tests register.
        var source = $"test.{Guid.NewGuid():N}";
        string Note(string name) => $"{name} {source}";
        string Scrub(string name) => CrashScrub.Scrub($"<{Note(name)}>");
        var gone = $"<{CrashScrub.Placeholder}>";

        // Replace only: a text dropped without being retained is no longer held.
        CrashScrub.ReplaceUserTexts(source, [Note("a"), null, " "]);
        Assert.Equal(gone, Scrub("a"));
        CrashScrub.ReplaceUserTexts(source, [Note("b")]);
        // Replacing the set with b alone drops a, which had not been retained.
        Assert.NotEqual(gone, Scrub("a"));

        // Retained for the session: still held after the current set narrows.
        CrashScrub.RetainUserTextsForSession(source, [Note("b"), Note("c")]);
        CrashScrub.ReplaceUserTexts(source, [Note("d")]);
        Assert.All(new[] { "b", "c", "d" }, n => Assert.Equal(gone, Scrub(n)));

        // A new session: the old texts were on screen in this process, so they stay held.
        CrashScrub.ReplaceSessionUserTexts(source, [Note("e")]);
        Assert.All(new[] { "b", "c", "d", "e" }, n => Assert.Equal(gone, Scrub(n)));

        // Retired: held for the rest of the process, even after the source starts again.
        CrashScrub.RetireUserTextsForProcess(source);
        // Starting the source again with an empty set does not release the retired texts.
        CrashScrub.ReplaceSessionUserTexts(source, []);
        Assert.All(new[] { "b", "c", "d", "e" }, n => Assert.Equal(gone, Scrub(n)));

        // The longest text goes first, so no part of a longer note is left around a shorter one.
        CrashScrub.ReplaceUserTexts(source, [Note("f"), $"call {Note("f")} now"]);
        // The longer text is replaced whole, leaving one placeholder. If the shorter note went
        // first, "call " and " now" would be left around it.
        Assert.Equal($"[{CrashScrub.Placeholder}]", CrashScrub.Scrub($"[call {Note("f")} now]"));
    }

    /// <summary>Answers the consent dialog once it is open (its modal loop runs the timer).</summary>
    private static System.Windows.Forms.Timer Answer(string button, Action<CrashConsentForm> seen)
    {
        // A WinForms timer ticks on the UI thread's message loop, including the modal dialog's
        // loop. It stops before acting, so it answers only once.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<CrashConsentForm>().FirstOrDefault() is not { } form) return;
            timer.Stop();
            seen(form);
            form.Controls.OfType<RoundedButton>().Single(b => b.Text == button).PerformClick();
        };
        timer.Start();
        return timer;
    }

    /// <summary>Pumps and goes idle between passes, as the message loop does (DoEvents never raises Idle).</summary>
    private static bool PumpIdleUntil(Func<bool> condition) =>
        AppHome.PumpUntil(() =>
        {
            // Idle is raised before each check, as the real message loop would do between passes.
            Application.RaiseIdle(EventArgs.Empty);
            return condition();
        });

    /// <summary>A stored report: the frozen wire text and the values behind it.</summary>
    private static CrashReporter.PendingCrash Crash(DateTimeOffset at)
    {
        var crash = new CrashReporter.PendingCrash
        {
            Id = Guid.NewGuid().ToString("D"), At = at, Kind = "crash",
            Reason = "System.InvalidOperationException: boom", Stack = "at Row.Draw()", Screen = "queue", UptimeMs = 1234,
        };
        // The wire is serialized from the report's own values, with the time in whole seconds and
        // fixed app and system fields, so an unchanged report passes IsComplete.
        crash.Wire = JsonSerializer.Serialize(new
        {
            id = crash.Id, at = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            kind = crash.Kind, consent = "once",
            app = new { platform = "windows", version = "1.0.0", channel = "release" },
            system = new { os = "Windows 10", model = "x64", locale = "en-US" },
            reason = crash.Reason, stack = crash.Stack,
            context = new { screen = crash.Screen, uptimeMs = crash.UptimeMs, paired = true, lowMemory = false },
        });
        return crash;
    }
}
