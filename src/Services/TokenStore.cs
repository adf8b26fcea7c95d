/*
 * Stores the device token and the pairing config in a RalvoLio folder under the user's roaming
 * AppData. The token is encrypted with DPAPI for the current user plus a fixed entropy, so only
 * that Windows user can decrypt it, and only with the same entropy. The config is written as plain
 * indented JSON. The load methods return null when the file is missing or anything fails, and
 * Clear deletes both files separately.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalvoLio.Windows.Services;

/// <summary>
/// Properties left out of a saved JSON file keep these initializer defaults when it is loaded.
/// </summary>
public sealed class PairingConfig
{
    public string BaseUrl { get; set; } = "https://app.example";
    public string Role { get; set; } = "room"; // "room" | "office"
    public string? RoomId { get; set; }
    public string? RoomName { get; set; }
    public string OfficeName { get; set; } = "";
    public string? MemberId { get; set; }
    public string? MemberName { get; set; }
    public string DeviceId { get; set; } = "";
    public bool BleBeaconEnabled { get; set; }
}

/// <summary>
/// Credential + pairing-config persistence. The device bearer is stored
/// DPAPI-protected for the current Windows user.
/// </summary>
public static class TokenStore
{
    /// <summary>
    /// Protect and Unprotect must use the same bytes; tokens saved with different entropy fail to
    /// decrypt, and LoadToken then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalvoLio.DeviceToken.v1");

    public static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalvoLio");

    private static string TokenPath => Path.Combine(AppDataDir, "device.token");
    private static string ConfigPath => Path.Combine(AppDataDir, "config.json");

    public static void SaveToken(string deviceToken)
    {
        // The save methods catch nothing, so a failure to create the folder or write the file
        // reaches the caller.
        Directory.CreateDirectory(AppDataDir);
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(deviceToken), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, cipher);
    }

    public static string? LoadToken()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    public static void SaveConfig(PairingConfig config)
    {
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static PairingConfig? LoadConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return null;
            // A file containing only the JSON literal null also yields null here.
            return JsonSerializer.Deserialize<PairingConfig>(File.ReadAllText(ConfigPath));
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        // Each delete has its own try, so a failure removing the token does not stop the config
        // from being removed.
        try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { }
        try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); } catch { }
    }
}
