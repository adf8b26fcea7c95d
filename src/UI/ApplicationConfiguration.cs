namespace RalvoLio.Windows;

/// <summary>Hand-written stand-in for the .NET 6+ generated class (net48 has no SetHighDpiMode).</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
