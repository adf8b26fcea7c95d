using RalvoLio.Windows.Api;
using RalvoLio.Windows.Services;
using Velopack;

namespace RalvoLio.Windows;

/// <summary>
/// Entry point. Two modes:
///   RalvoLio.exe          → tray app (the default)
///   RalvoLio.exe --open   → also open the window at launch
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms and the tray's shell and clipboard calls need a single-threaded apartment on
    /// the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Must run before anything else, since Velopack may handle install, update or uninstall
        // hooks here and exit the process.
        VelopackApp.Build().Run();

        // The mutex is held for the whole of Main by the using; releasing it earlier would let a
        // second copy start.
        using var single = new Mutex(true, @"RalvoLio.Windows.SingleInstance", out bool first);
        if (!first) return; // already running — nothing to do

        // fromScratch tells the migration whether there was no settings file to read.
        var settings = LocalSettings.Load(out bool fromScratch);
        bool dirty = settings.MigrateDesktopDefaults(fromScratch);

        // RalvoLio is a Windows desktop app, so apply the Windows default once,
        // quietly. After that, the setting follows whatever they toggle.
        if (!settings.StartupDefaultApplied && (StartupService.IsEnabled() || StartupService.SetEnabled(true)))
        {
            // Set only when startup is already on or turning it on succeeded, so a failed attempt
            // is retried next launch.
            settings.StartupDefaultApplied = true;
            dirty = true;
        }
        // One write covers both the migration and the startup flag.
        if (dirty) settings.Save();

        // Either form of the flag opens the window; other arguments are ignored.
        bool openWindow = args.Any(a => a == "--open" || a == "-o");

        ApplicationConfiguration.Initialize();
        // Started after configuration and before the message loop, so failures inside the tray
        // context are covered.
        CrashReporter.Instance.Start();

        var updater = new UpdateService();
        Application.Run(new TrayApplicationContext(settings, openWindow, updater));
    }
}
