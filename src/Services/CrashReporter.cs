using System.Diagnostics;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RalvoLio.Windows.Services;

/// <summary>
/// Records an unhandled exception as one scrubbed report (the pending file), asks about it on the
/// next start, and sends consented reports from the outbox through <see cref="Sender"/>.
/// </summary>
public sealed class CrashReporter
{
    public static CrashReporter Instance { get; } = new();

    /// <summary>
    /// A stored report: the frozen wire text plus the values it was built from, so
    /// CrashWireSnapshot.IsComplete can check it field for field.
    /// </summary>
    public sealed class PendingCrash
    {
        public string Id { get; set; } = "";
        public DateTimeOffset At { get; set; }
        public string Kind { get; set; } = "";
        public string Reason { get; set; } = "";
        public string Stack { get; set; } = "";
        public string Screen { get; set; } = "";
        public int UptimeMs { get; set; }
        public string Wire { get; set; } = "";
    }

    private static readonly ReadOnlyHashSet<string> StoredProperties =
        new(["id", "at", "kind", "reason", "stack", "screen", "uptimeMs", "wire"]);
    private static readonly string[] Screens =
        ["queue", "other", "send", "line", "settings", "pairing", "unknown", "onboarding"];
    private static readonly JsonSerializerOptions FileJson =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    // Indented and without HTML escaping, so the consent preview (the wire text itself) is readable.
    private static readonly JsonSerializerOptions WireJson =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly TimeSpan OutboxMaxAge = TimeSpan.FromDays(7);

    private readonly object _files = new();
    private readonly object _crashGate = new();
    private readonly SemaphoreSlim _flush = new(1, 1);
    private PendingCrash? _frozen;
    private bool _saved;
    private int _started;

    private CrashReporter() { }

    /// <summary>Takes the raw wire texts and returns the ids the server accepted; null when not paired.</summary>
    public Func<IReadOnlyList<string>, Task<IReadOnlyList<string>>>? Sender { get; set; }

    /// <summary>The screen the window shows; reported as context.screen.</summary>
    public string Screen { get; set; } = "unknown";

    private static string PendingFile => Path.Combine(TokenStore.AppDataDir, "crash-pending.json");
    private static string OutboxFile => Path.Combine(TokenStore.AppDataDir, "crash-outbox.json");

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Record("crash", e.Exception);
            Environment.Exit(1);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Record("crash", e.ExceptionObject as Exception ?? new Exception($"{e.ExceptionObject}"));
        // Recorded but not fatal: the app keeps running.
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Record("crash", e.Exception.InnerException ?? e.Exception);
    }

    /// <summary>The previous run's report, only if complete and well-shaped; otherwise the file is deleted.</summary>
    public PendingCrash? AwaitingConsent
    {
        get { lock (_files) return LoadPending(); }
    }

    /// <summary>Exactly the text that will be sent.</summary>
    public string PreviewText(PendingCrash crash) => crash.Wire;

    public void SendPending()
    {
        lock (_files)
        {
            var crash = LoadPending();
            if (crash != null)
            {
                var outbox = LoadOutbox();
                if (!outbox.Any(c => c.Id == crash.Id)) outbox.Add(crash);
                if (CrashQueueStorage.Save(OutboxFile, outbox, FileJson)) TryDelete(PendingFile);
            }
        }
        _ = FlushQueueAsync();
    }

    public void DiscardPending()
    {
        lock (_files) TryDelete(PendingFile);
    }

    /// <summary>
    /// Sends the outbox and removes what the server accepted. One flush at a time; any failure
    /// (offline, session ended) keeps the reports for the next flush.
    /// </summary>
    public async Task FlushQueueAsync()
    {
        await _flush.WaitAsync().ConfigureAwait(false);
        try
        {
            var sender = Sender;
            if (sender == null) return;
            List<PendingCrash> queue;
            lock (_files) queue = LoadOutbox();
            if (queue.Count == 0) return;
            var accepted = new HashSet<string>(
                await sender(queue.Select(c => c.Wire).ToList()).ConfigureAwait(false) ?? []);
            // Reloaded so a report consented while sending is kept.
            lock (_files)
                CrashQueueStorage.Save(OutboxFile,
                    LoadOutbox().Where(c => !accepted.Contains(c.Id)).ToList(), FileJson);
        }
        catch { }
        finally { _flush.Release(); }
    }

    /// <summary>What the handlers record: the report, composed once and saved as the pending file.</summary>
    internal void Record(string kind, Exception error)
    {
        try
        {
            lock (_crashGate)
            {
                if (_saved) return;
                var crash = _frozen ?? Compose(kind, error);
                // Composed once: a later exception or a retried save keeps the first text.
                crash.Wire = CrashWireSnapshot.Freeze(_frozen?.Wire, () => WireText(crash));
                _frozen = crash;
                lock (_files) _saved = CrashQueueStorage.SavePending(PendingFile, crash, FileJson);
            }
        }
        catch { } // the crash handler must not throw over the original failure
    }

    private PendingCrash Compose(string kind, Exception error)
    {
        var now = DateTimeOffset.UtcNow;
        var screen = Screen;
        return new PendingCrash
        {
            Id = Guid.NewGuid().ToString("D"),
            At = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero),
            Kind = kind,
            // Notes are scrubbed before cutting, so no part of one survives at the cut.
            Reason = Cut(CrashScrub.Scrub($"{error.GetType().FullName}: {error.Message}"), 300),
            Stack = Cut(CrashScrub.Scrub(error.ToString()), 8_000),
            Screen = Array.IndexOf(Screens, screen) >= 0 ? screen : "unknown",
            UptimeMs = Uptime(),
        };
    }

    private static string WireText(PendingCrash crash)
    {
        bool paired;
        try { paired = TokenStore.LoadConfig() != null; } catch { paired = false; }
        return JsonSerializer.Serialize(new
        {
            id = crash.Id,
            at = crash.At.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            kind = crash.Kind,
            consent = "once",
            app = new
            {
                platform = "windows",
                version = Text(() => UpdateService.CurrentVersion, 40, "0.0.0"),
                channel = "release",
            },
            system = new
            {
                os = Text(() => Environment.OSVersion.VersionString, 80, "Windows"),
                model = Environment.Is64BitProcess ? "x64" : "x86",
                locale = Text(() => CultureInfo.CurrentUICulture.Name, 40, "en-US"),
            },
            reason = crash.Reason,
            stack = crash.Stack,
            context = new { screen = crash.Screen, uptimeMs = crash.UptimeMs, paired, lowMemory = false },
        }, WireJson);
    }

    private static PendingCrash? LoadPending() =>
        CrashQueueStorage.LoadPending<PendingCrash>(PendingFile, FileJson, IsComplete, StoredProperties);

    private static List<PendingCrash> LoadOutbox() =>
        CrashQueueStorage.LoadAndPrune<PendingCrash>(OutboxFile, DateTimeOffset.UtcNow - OutboxMaxAge,
            c => c.At, FileJson, IsComplete, StoredProperties);

    private static bool IsComplete(PendingCrash c) =>
        CrashWireSnapshot.IsComplete(c.Wire, c.Id, "windows", c.At, c.Kind, c.Reason, c.Stack,
            c.Screen, c.UptimeMs);

    private static int Uptime()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var ms = (DateTime.Now - process.StartTime).TotalMilliseconds;
            return (int)Math.Max(0, Math.Min(int.MaxValue, ms));
        }
        catch { return 0; }
    }

    /// <summary>A value cut to maxRunes code points, or the fallback when it is blank or fails.</summary>
    private static string Text(Func<string?> value, int maxRunes, string fallback)
    {
        string text;
        try { text = Cut(value(), maxRunes); } catch { text = ""; }
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>Cuts to maxRunes code points without splitting a surrogate pair.</summary>
    private static string Cut(string? text, int maxRunes)
    {
        text ??= "";
        var end = 0;
        for (var n = 0; n < maxRunes && end < text.Length; n++)
            end += char.IsSurrogatePair(text, end) ? 2 : 1;
        return text.Substring(0, end);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
