namespace RalvoLio.Windows.Api;

// The server's JSON shapes (camelCase on the wire). Only the fields the app reads are kept.

public sealed class Office
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>dental, medical, veterinary, eyecare, dermatology, therapy; anything else is "other".</summary>
    public string Vertical { get; set; } = "";
    public OfficeSettings Settings { get; set; } = new();
    public List<OfficeDepartment> Departments { get; set; } = [];
}

public sealed class OfficeSettings
{
    public bool RequireSignedInSender { get; set; }
}

public sealed class OfficeDepartment
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string? LabelPlural { get; set; }
    public string Color { get; set; } = "";
}

public sealed class Member
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Department { get; set; } = "";
    public bool Active { get; set; } = true;
    public bool OnShift { get; set; } = true;
    /// <summary>available, busy or dnd.</summary>
    public string? Status { get; set; }
    public MemberAlerts Alerts { get; set; } = new();
    public bool IsProviderDept => Department == "provider";
}

public sealed class MemberAlerts
{
    public bool Enabled { get; set; } = true;
    /// <summary>none, bell, blip, pulse; blank means the default sound.</summary>
    public string Sound { get; set; } = "";
}

public sealed class Room
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Active { get; set; } = true;
}

public sealed class SignalType
{
    public string Id { get; set; } = "";
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Color { get; set; } = "";
    public int Priority { get; set; }
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
}

public sealed class Signal
{
    public string Id { get; set; } = "";
    public string RoomId { get; set; } = "";
    public string TypeId { get; set; } = "";
    public string? RequesterId { get; set; }
    public string? ProviderId { get; set; }
    public List<string> RecipientIds { get; set; } = [];
    /// <summary>waiting, acknowledged, done, canceled or expired.</summary>
    public string Status { get; set; } = "waiting";
    public string? AcknowledgedBy { get; set; }
    /// <summary>ble, timeout, or anything else for a manual clear.</summary>
    public string? ClearedBy { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }

    public bool IsActive => Status is "waiting" or "acknowledged";

    /// <summary>
    /// Whether this signal belongs in a member's own queue: an acknowledged one only for whoever
    /// acknowledged it; a waiting one for each recipient, or, with no recipients ("any provider"),
    /// for on-shift providers.
    /// </summary>
    public bool InPersonalQueue(string memberId, bool onShift, bool isProviderDept)
    {
        if (!IsActive) return false;
        if (Status == "acknowledged") return AcknowledgedBy == memberId;
        return RecipientIds.Count > 0 ? RecipientIds.Contains(memberId) : onShift && isProviderDept;
    }
}

public sealed class Device
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>room, member or shared.</summary>
    public string Role { get; set; } = "";
    public string? RoomId { get; set; }
    public string? MemberId { get; set; }
    public string? SignedInMemberId { get; set; }
}

public sealed class DesktopRelease
{
    public DesktopReleaseWindows? Windows { get; set; }
}

public sealed class DesktopReleaseWindows
{
    public string? Version { get; set; }
}

public sealed class StateResponse
{
    public Office Office { get; set; } = new();
    public List<Member> Members { get; set; } = [];
    public List<Room> Rooms { get; set; } = [];
    public List<SignalType> SignalTypes { get; set; } = [];
    public List<Signal> Signals { get; set; } = [];
    public Device Device { get; set; } = new();
    public DesktopRelease? DesktopRelease { get; set; }
}

public sealed class PairDeviceInfo
{
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string? Locale { get; set; }
}

public sealed class PairRequestResponse
{
    public string? ClaimToken { get; set; }
    /// <summary>A data: URL of the QR PNG.</summary>
    public string QrPng { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class PairPollResponse
{
    /// <summary>pending or approved.</summary>
    public string Status { get; set; } = "";
    public string? DeviceToken { get; set; }
    public Device? Device { get; set; }
    public Office? Office { get; set; }
    public string? Role { get; set; }
    public Room? Room { get; set; }
    public Member? Member { get; set; }
}

public sealed class PairRedeemResponse
{
    public string DeviceToken { get; set; } = "";
    public Device Device { get; set; } = new();
    public Office Office { get; set; } = new();
    public string Role { get; set; } = "";
    public Room? Room { get; set; }
    public Member? Member { get; set; }
}

public sealed class SignInTicketResponse
{
    public string Ticket { get; set; } = "";
    public string QrPng { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
}
