/*
 * Turns run-at-login on or off by adding or removing a value under the current user's Run key. The
 * value holds the quoted path of the running executable. SetEnabled re-reads the key through
 * IsEnabled, so it returns true only when the registry ends up in the requested state. Any
 * exception in either method yields false.
 */
using Microsoft.Win32;

namespace RalvoLio.Windows.Services;

/// <summary>
/// Run-at-login via the per-user Run registry key. No elevation, no startup
/// task — the value is removed when disabled.
/// </summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RalvoLio";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            // Only checks that the value exists; it does not compare the stored path with the
            // current executable.
            return key?.GetValue(ValueName) != null;
        }
        catch
        {
            return false;
        }
    }

    public static bool SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (key == null) return false;

            if (enabled)
            {
                var exe = Environment.ProcessPath ?? Application.ExecutablePath;
                // The quotes keep a path containing spaces as a single executable path.
                key.SetValue(ValueName, $"\"{exe}\"");
            }
            else
            {
                // A missing value is not an error, so disabling twice still succeeds.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            return IsEnabled() == enabled;
        }
        catch
        {
            return false;
        }
    }
}
