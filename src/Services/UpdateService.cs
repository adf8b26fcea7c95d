using System.Runtime.InteropServices;
using Velopack;
using Velopack.Locators;

namespace RalvoLio.Windows.Services;

/// <summary>
/// Auto-update: Velopack against the per-architecture release feed.
/// Updates stay tray-driven (the menu's "update ready" item) instead of
/// Velopack's own prompts. Never-installed environments (dev builds) take
/// the no-op/disabled path.
/// </summary>
public sealed class UpdateService
{
    private const string FeedRoot = "https://downloads.app.example/windows";

    public event Action? UpdateReady;

    // Set only after the downloaded package passes verification.
    public bool HasReadyUpdate => Volatile.Read(ref _readyToApply) != null;

    // The server's `update_available` push (carries the published version).
    // The apply path is still the verified pending-update check.
    public string? AnnouncedVersion { get; private set; }

    public static string CurrentVersion =>
        Application.ProductVersion.Split('+')[0]; // strip build metadata

    /// <summary>
    /// Why the last download was rejected by verification — set ONLY on
    /// the <see cref="CheckResult.Rejected"/> path.
    /// </summary>
    public string? RejectedReason { get; private set; }

    private static void TryDelete(string packagesDirectory, string path)
    {
        try
        {
            // Deletion happens only inside the packages directory, so a resolved path outside it
            // is never removed.
            if (UpdateSignature.IsContainedPackagePath(packagesDirectory, path) && File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

    private readonly Velopack.UpdateManager? _manager;
    private readonly string _runtime;
    private readonly SemaphoreSlim _checkGate = new SemaphoreSlim(1, 1);
    private VelopackAsset? _readyToApply;
    private int _started;
    private int _applyPrepared;

    public UpdateService()
    {
        // Every non-Arm64 process uses the x64 feed.
        _runtime = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        try
        {
            var mgr = new Velopack.UpdateManager(
                FeedRoot + "/" + _runtime);
            // When the app is not installed, the manager stays null, and every public entry
            // returns early or reports Unavailable.
            _manager = mgr.IsInstalled ? mgr : null;
        }
        catch
        {
            _manager = null;
        }
    }

    /// <summary>
    /// Startup check: fire-and-forget, runs at most once.
    /// </summary>
    public void Start()
    {
        // The exchange makes Start a no-op after the first call, even when calls come in on
        // several threads.
        if (_manager == null || Interlocked.Exchange(ref _started, 1) != 0)
            return;
        _ = Task.Run(() => CheckAndDownloadAsync(notifyWhenReady: true));
    }

    public Task<CheckResult> CheckNowAsync() => CheckAndDownloadAsync(notifyWhenReady: false);

    /// <summary>
    /// Server-driven update: the `update_available` signal's published version.
    ///
    /// The signal is a CANDIDATE, never trust — it runs the SAME
    /// check/download/verify path as the scheduled check. Only a version
    /// strictly newer than this install is considered — the downgrade guard
    /// below refuses anything else.
    /// </summary>
    public void ServerAnnounced(string publishedVersion)
    {
        if (_manager == null || string.IsNullOrWhiteSpace(publishedVersion)) return;
        if (!IsNewerThanCurrent(publishedVersion)) return; // downgrade guard
        AnnouncedVersion = publishedVersion;
        // The announced version is recorded even when a package is already verified, but no second
        // download starts.
        if (HasReadyUpdate) return;
        _ = Task.Run(() => CheckAndDownloadAsync(notifyWhenReady: true));
    }

    /// <summary>Strictly greater than the installed version (numeric dotted compare).</summary>
    public static bool IsNewerThanCurrent(string published)
    {
        int[] VersionParts(string v) => v.Split('.')
            .Select(p => int.TryParse(p, out var n) ? n : 0).Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
        var a = VersionParts(published);
        var b = VersionParts(CurrentVersion);
        for (var i = 0; i < 3; i++)
        {
            if (a[i] != b[i]) return a[i] > b[i];
        }
        // Equal versions are not newer, so the installed version itself is refused.
        return false;
    }

    /// <summary>
    /// Hand the verified pending package to Velopack. The actual executable
    /// switch happens after this process exits.
    /// </summary>
    public bool TryPrepareApply(bool silentRestart)
    {
        var manager = _manager;
        var readyToApply = Volatile.Read(ref _readyToApply);
        if (manager == null || readyToApply == null
            || Interlocked.Exchange(ref _applyPrepared, 1) != 0)
        {
            return false;
        }

        try
        {
            manager.WaitExitThenApplyUpdates(readyToApply, silent: true, restart: silentRestart);
            return true;
        }
        catch
        {
            // A failed hand-off resets the flag so that the apply can be tried again.
            Interlocked.Exchange(ref _applyPrepared, 0);
            return false;
        }
    }

    private async Task<CheckResult> CheckAndDownloadAsync(bool notifyWhenReady)
    {
        if (_manager == null)
            return CheckResult.Unavailable;

        // The gate serialises the startup, server-triggered and manual checks, so only one
        // download and verification run at a time.
        await _checkGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Once a package is verified, later checks report ready without contacting the feed.
            if (Volatile.Read(ref _readyToApply) != null)
                return CheckResult.UpdateReady;

            var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info == null)
                return CheckResult.UpToDate;

            await _manager.DownloadUpdatesAsync(info).ConfigureAwait(false);

            var pending = _manager.UpdatePendingRestart;
            if (pending == null)
                return CheckResult.Failed;

            // Resolve the downloaded package path and verify it BEFORE the
            // package may be applied.
            var packagesDirectory = VelopackLocator.IsCurrentSet ? VelopackLocator.Current.PackagesDir : null;

            if (string.IsNullOrEmpty(packagesDirectory))
            {
                RejectedReason = "the update could not be located for verification";
                return CheckResult.Rejected;
            }

            var version = pending.Version.ToString();

            var resolution = UpdateSignature.ResolvePendingPackagePath(
                packagesDirectory, pending.PackageId, version, pending.Type.ToString(), pending.FileName,
                _runtime, out var packagePath);

            if (!resolution.Ok)
            {
                RejectedReason = resolution.Reason;
                return CheckResult.Rejected;
            }

            var integrity = UpdateSignature.VerifyPackage(packagePath, version, _runtime);

            if (!integrity.Ok)
            {
                RejectedReason = integrity.Reason;
                // Only a package that fails verification is deleted; an unresolved path leaves the
                // files alone.
                TryDelete(packagesDirectory, packagePath);
                return CheckResult.Rejected;
            }

            // This is published only after verification passes, so HasReadyUpdate and
            // TryPrepareApply never see an unverified package.
            Volatile.Write(ref _readyToApply, pending);
            if (notifyWhenReady)
                UpdateReady?.Invoke();
            return CheckResult.UpdateReady;
        }
        catch
        {
            // Exceptions, including network failures, become Failed and leave RejectedReason
            // unchanged.
            return CheckResult.Failed;
        }
        finally
        {
            _checkGate.Release();
        }
    }

    public enum CheckResult
    {
        UpToDate,
        UpdateReady,
        Unavailable,
        Failed,
        Rejected
    }
}
