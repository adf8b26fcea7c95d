using System.Diagnostics;

namespace RalvoLio.Windows.UI;

/// <summary>Opens the terms, privacy and EULA pages in the default browser.</summary>
internal static class LegalLinks
{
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
