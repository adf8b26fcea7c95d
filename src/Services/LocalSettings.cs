using System.Text.Json;

namespace RalvoLio.Windows.Services;

/// <summary>
/// The app's own preferences, kept in settings.json beside the pairing files. Called from the UI
/// thread, SignalR threads and the logoff thread, so every change and Save holds one lock.
/// </summary>
public sealed class LocalSettings
{
    /// <summary>Bumped whenever MigrateDesktopDefaults has a stored default to change.</summary>
    private const int CurrentVersion = 1;
    private readonly object _gate = new();

    private static string SettingsPath => Path.Combine(TokenStore.AppDataDir, "settings.json");

    public int Version { get; set; }
    public bool StartupDefaultApplied { get; set; }
    public bool OpenAsWindow { get; set; }
    public bool KeepOnTop { get; set; }
    public DateTime? SignInBootUtc { get; set; }
    public string? SignInLoginSessionId { get; set; }
    /// <summary>The signed-in member whose flexible-room session this is.</summary>
    public string? FlexibleRoomMemberId { get; set; }
    /// <summary>The room that member confirmed this computer stands in.</summary>
    public string? FlexibleRoomId { get; set; }
    /// <summary>The last room confirmed here, offered first next time.</summary>
    public string? LastFlexibleRoomId { get; set; }

    public static LocalSettings Load(out bool fromScratch)
    {
        fromScratch = !File.Exists(SettingsPath);
        if (fromScratch) return new LocalSettings();
        try
        {
            return JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(SettingsPath)) ?? new LocalSettings();
        }
        catch
        {
            // An unreadable file keeps the defaults; the next Save replaces it.
            return new LocalSettings();
        }
    }

    /// <summary>Brings a new or older settings file up to the current defaults; true when it needs saving.</summary>
    public bool MigrateDesktopDefaults(bool fromScratch)
    {
        if (!fromScratch && Version >= CurrentVersion) return false;
        Version = CurrentVersion;
        return true;
    }

    public void Save()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(TokenStore.AppDataDir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>A new sign-in starts its own session: a room confirmed by someone else no longer counts.</summary>
    public void BeginFlexibleRoomSession(string? signedInMemberId)
    {
        lock (_gate)
        {
            if (FlexibleRoomMemberId == signedInMemberId) return;
            FlexibleRoomMemberId = signedInMemberId;
            FlexibleRoomId = null;
            Save();
        }
    }

    public void EndFlexibleRoomSession()
    {
        lock (_gate)
        {
            if (FlexibleRoomMemberId == null && FlexibleRoomId == null) return;
            FlexibleRoomMemberId = null;
            FlexibleRoomId = null;
            Save();
        }
    }

    /// <summary>Drops the session when its member is no longer signed in, and the room when it is no longer active.</summary>
    public void SynchronizeFlexibleRoomSession(string? signedInMemberId, IEnumerable<string> activeRoomIds)
    {
        lock (_gate)
        {
            if (signedInMemberId == null) { EndFlexibleRoomSession(); return; }
            if (signedInMemberId != FlexibleRoomMemberId) { BeginFlexibleRoomSession(signedInMemberId); return; }
            if (FlexibleRoomId == null || activeRoomIds.Contains(FlexibleRoomId)) return;
            FlexibleRoomId = null;
            Save();
        }
    }

    public string? ConfirmedFlexibleRoom(string? signedInMemberId, IEnumerable<string> activeRoomIds)
    {
        lock (_gate)
        {
            if (signedInMemberId == null || signedInMemberId != FlexibleRoomMemberId || FlexibleRoomId == null) return null;
            return activeRoomIds.Contains(FlexibleRoomId) ? FlexibleRoomId : null;
        }
    }

    public void ConfirmFlexibleRoom(string signedInMemberId, string roomId)
    {
        lock (_gate)
        {
            FlexibleRoomMemberId = signedInMemberId;
            FlexibleRoomId = roomId;
            LastFlexibleRoomId = roomId;
            Save();
        }
    }
}
