using System.Diagnostics;

namespace RalvoLio.Windows.UI;

/// <summary>Opens the terms, privacy and EULA pages in the default browser.</summary>
internal static class LegalLinks
{
    /// <summary>The legal pages the About dialog and the settings pane link to.</summary>
    internal static readonly (Func<string> Text, string Url)[] Pages =
    [
        (() => Strings.Legal_TermsOfService, "https://app.example/terms"),
        (() => Strings.Legal_PrivacyPolicy, "https://app.example/privacy"),
        (() => Strings.Legal_Eula, "https://app.example/eula"),
    ];

    public static void Open(string url)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            else
                Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false })?.Dispose();
        }
        catch
        {
            // No browser or no handler: the link simply does nothing.
        }
    }
}
