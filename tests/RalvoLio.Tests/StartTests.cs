/*
 * Starts the tray app with nothing saved and checks the first-run state: the tray reports not
 * paired, AppState holds no pairing and the popup opens on the welcome step.
 */
using RalvoLio.Windows;
using RalvoLio.Windows.Services;
using RalvoLio.Windows.UI;

namespace RalvoLio.Tests;

public class StartTests
{
    [Fact]
    public void StartPathWithNothingPairedShowsTheWelcomeState()
    {
        using var home = new AppHome();
        var settings = LocalSettings.Load(out var fromScratch);
        // A new AppHome leaves nothing to load, so the settings start from scratch and migrating
        // the desktop defaults returns true.
        Assert.True(fromScratch);
        Assert.True(settings.MigrateDesktopDefaults(fromScratch));

        using var context = new TrayApplicationContext(settings, false, new UpdateService());
        // The tray's own posted updates run first, as the message loop would run them.
        AppHome.PumpUntil(() => false, 300);
        var tray = AppHome.Field<NotifyIcon>(context, "_trayIcon");
        // The status text is read only after those posted updates have run.
        Assert.Equal(Strings.Tray_StatusNotPaired, tray.Text);
        Assert.Null(AppHome.Field<AppState>(context, "_state").Pairing);

        var popup = AppHome.Field<PopupForm>(context, "_popup");
        popup.ShowNearTray();
        Assert.Contains(Strings.Setup_ThisComputer, AppHome.Texts(popup));
        popup.Hide();
    }
}
