using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using QRCoder;

namespace RalvoLio.StubServer;

// Wire models (camelCase JSON). Records are never changed in place: an update stores a new copy
// (`with`), so an object already handed to a response or a push is never mutated under it.
public record Department(string Key, string Label, string? LabelPlural, string Color);
public record OfficeSettings(bool RequireSignedInSender);
public record Office(string Id, string Name, string Vertical, OfficeSettings Settings, List<Department> Departments);
public record Alerts(bool Enabled, string Sound);
public record Member(string Id, string Name, string Department, bool Active, bool OnShift, string Status, Alerts Alerts)
{
    public bool IsProviderDept => Department == "provider";
}
public record Room(string Id, string Name, bool Active);
public record SignalType(string Id, string Key, string Label, string Color, int Priority, int SortOrder, bool Active);
public record Signal(string Id, string RoomId, string TypeId, string? RequesterId, string? ProviderId,
    List<string> RecipientIds, string Status, string? AcknowledgedBy, string? ClearedBy, string? Note,
    DateTimeOffset CreatedAtUtc)
{
    [JsonIgnore] public bool IsActive => Status is "waiting" or "acknowledged";
}
public record Device(string Id, string Name, string Role, string? RoomId, string? MemberId, string? SignedInMemberId);
public record WindowsRelease(string Version);
public record DesktopRelease(WindowsRelease Windows);
public record IdName(string Id, string Name);
public record StateResponse(Office Office, List<Member> Members, List<Room> Rooms, List<SignalType> SignalTypes,
    List<Signal> Signals, Device Device, DesktopRelease? DesktopRelease);
public record PairResult(string DeviceToken, Device Device, Office Office, string Role, IdName? Room, IdName? Member);
public record PairDeviceInfo(string? Kind, string? Name, string? Model, string? AppVersion, string? Locale);

/// <summary>What a phone or the admin grants a new device: its role, and its room or member.</summary>
public record Grant(string? Role, string? RoomId, string? MemberId, bool Limit = false);

public sealed class Claim(PairDeviceInfo info, DateTimeOffset expiresAt)
{
    public PairDeviceInfo Info { get; } = info;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public PairResult? Result { get; set; }
    public bool Limit { get; set; }
}

/// <summary>All server state, in memory. Every access holds `lock (store)`.</summary>
public sealed class Store
{
    public static readonly TimeSpan ClaimLife = TimeSpan.FromSeconds(270), TicketLife = TimeSpan.FromSeconds(270),
        CodeLife = TimeSpan.FromMinutes(10);
    const int RateLimit = 20; // new claims (or sign-in tickets) per minute, across the server
    const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public Office Office;
    public List<Member> Members;
    public List<Room> Rooms;
    public List<SignalType> Types;
    public readonly List<Signal> Signals = [];
    public readonly Dictionary<string, Device> Devices = []; // by device token
    public readonly Dictionary<string, Claim> Claims = [];
    public readonly Dictionary<string, (Grant Grant, DateTimeOffset ExpiresAt)> Codes = []; // by normalized code
    public readonly Dictionary<string, (string DeviceId, DateTimeOffset ExpiresAt)> Tickets = [];
    public readonly List<JsonElement> CrashReports = [];
    public DesktopRelease? Release;
    /// <summary>Hub group of the office's devices; fixed at start so an office id change still reaches them.</summary>
    public readonly string OfficeGroup;
    readonly Queue<DateTimeOffset> _claimTimes = new(), _ticketTimes = new();

    record Seed(Office Office, List<Member> Members, List<Room> Rooms, List<SignalType> SignalTypes);

    public Store(string seedPath)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web)!;
        (Office, Members, Rooms, Types) = (seed.Office, seed.Members, seed.Rooms, seed.SignalTypes);
        OfficeGroup = "office:" + Office.Id;
    }

    public static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static string NewCode() =>
        string.Concat(Enumerable.Range(0, 8).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]));

    /// <summary>"abcd-2345", "ABCD2345" and " abcd 2345 " are the same code.</summary>
    public static string NormalizeCode(string? code) =>
        new string((code ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    public static string QrDataUrl(string text)
    {
        using var data = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(8));
    }

    /// <summary>Counts one more claim or ticket; true when the last minute already had too many.</summary>
    public bool RateLimited(bool ticket)
    {
        var times = ticket ? _ticketTimes : _claimTimes;
        var now = DateTimeOffset.UtcNow;
        while (times.Count > 0 && now - times.Peek() > TimeSpan.FromMinutes(1)) times.Dequeue();
        if (times.Count >= RateLimit) return true;
        times.Enqueue(now);
        return false;
    }

    /// <summary>Reads the devices (by token) that <see cref="SaveDevices"/> wrote, when the file exists.</summary>
    public void LoadDevices(string path)
    {
        if (!File.Exists(path)) return;
        foreach (var (token, device) in JsonSerializer.Deserialize<Dictionary<string, Device>>(File.ReadAllText(path), JsonSerializerOptions.Web)!)
            Devices[token] = device;
    }

    public void SaveDevices(string path) => File.WriteAllText(path, JsonSerializer.Serialize(Devices, JsonSerializerOptions.Web));

    public Device? ByToken(string? token) => token != null && Devices.TryGetValue(token, out var d) ? d : null;

    public string? TokenOfDevice(string deviceId) => Devices.FirstOrDefault(kv => kv.Value.Id == deviceId).Key;

    public void Update(Device device) => Devices[TokenOfDevice(device.Id)!] = device;

    public Member? MemberById(string? id) => Members.FirstOrDefault(m => m.Id == id);

    public StateResponse State(Device device) =>
        new(Office, [.. Members], [.. Rooms], [.. Types], Signals.Where(s => s.IsActive).ToList(), device, Release);

    /// <summary>Null when the grant names a known role with the room or member it needs, else an error code.</summary>
    public string? Check(Grant g) => g.Role switch
    {
        "room" when !Rooms.Any(r => r.Id == g.RoomId) => "unknown_room",
        "member" when MemberById(g.MemberId) is null => "unknown_member",
        "room" or "member" or "shared" => null,
        _ => "invalid_role",
    };

    /// <summary>Creates a device with a fresh token for a checked grant.</summary>
    public PairResult NewDevice(string? name, Grant g)
    {
        var device = new Device("dev_" + NewToken(6), string.IsNullOrWhiteSpace(name) ? "Computer" : name, g.Role!,
            g.Role == "room" ? g.RoomId : null, g.Role == "member" ? g.MemberId : null, null);
        var token = NewToken(24);
        Devices[token] = device;
        var room = Rooms.FirstOrDefault(r => r.Id == device.RoomId);
        var member = MemberById(device.MemberId);
        return new PairResult(token, device, Office, device.Role, room is null ? null : new IdName(room.Id, room.Name),
            member is null ? null : new IdName(member.Id, member.Name));
    }
}
