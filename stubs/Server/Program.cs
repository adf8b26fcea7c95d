// Stub RalvoLio server: a small stand-in for the real RalvoLio server, which can't be had here.
// It serves the app's wire contract (src/Api) for real, in memory, seeded from seed.json beside it
// (one office, its departments, members, rooms and signal types): pairing claims with QR PNGs, pairing
// codes, device tokens, sign-in tickets, device state, signals, crash reports, and the SignalR hub at
// /hubs/device that pushes each change to the office's connected devices. What a phone or the admin
// console would do comes through the /stub/ endpoints at the bottom (no auth). Nothing is persisted but
// the paired devices, and those only with `--state <file>`.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using RalvoLio.StubServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton(new Store(Path.Combine(AppContext.BaseDirectory, "seed.json")));
var app = builder.Build();
var store = app.Services.GetRequiredService<Store>();
var hub = app.Services.GetRequiredService<IHubContext<DeviceHub>>();
// With `--state <file>` the paired devices outlive a restart, as on the real server: read at start, written
// when the server stops, so a stopped and restarted server takes its devices' tokens again.
if (app.Configuration["state"] is { Length: > 0 } statePath)
{
    store.LoadDevices(statePath);
    app.Lifetime.ApplicationStopping.Register(() => { lock (store) store.SaveDevices(statePath); });
}
var office = hub.Clients.Group(store.OfficeGroup);
IClientProxy DeviceGroup(string deviceId) => hub.Clients.Group("dev:" + deviceId);
static IResult Err(int status, string code) => Results.Json(new { error = code }, statusCode: status);
var unauthorized = Err(401, "unauthorized");

// The hub takes the device token as its access token; negotiate and connect answer 401 without a live one.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/hubs/device"))
    {
        bool known;
        lock (store) known = store.ByToken(DeviceHub.TokenOf(ctx)) != null;
        if (!known) { await unauthorized.ExecuteAsync(ctx); return; }
    }
    await next();
});
app.MapHub<DeviceHub>("/hubs/device");

// ---- Pairing ----
app.MapPost("/api/pair/requests", (HttpContext ctx, PairDeviceInfo info) =>
{
    lock (store)
    {
        if (store.RateLimited(ticket: false)) return Err(429, "too_many_attempts");
        var token = Store.NewToken(16);
        var claim = new Claim(info, DateTimeOffset.UtcNow + Store.ClaimLife);
        store.Claims[token] = claim;
        var qr = Store.QrDataUrl($"{ctx.Request.Scheme}://{ctx.Request.Host}/pair?claim={token}");
        return Results.Json(new { claimToken = token, qrPng = qr, expiresAt = claim.ExpiresAt });
    }
});

app.MapGet("/api/pair/requests/{claimToken}", (string claimToken) =>
{
    lock (store)
    {
        if (!store.Claims.TryGetValue(claimToken, out var c) || (c.Result is null && c.ExpiresAt < DateTimeOffset.UtcNow))
            return Err(404, "not_found");
        if (c.Limit) return Err(409, "computer_limit_reached");
        if (c.Result is not { } r) return Results.Json(new { status = "pending" });
        return Results.Json(new { status = "approved", r.DeviceToken, r.Device, r.Office, r.Role, r.Room, r.Member });
    }
});

app.MapPost("/api/pair/redeem", (RedeemRequest body) =>
{
    lock (store)
    {
        var code = Store.NormalizeCode(body.Code);
        if (!store.Codes.TryGetValue(code, out var entry)) return Err(400, "invalid_code");
        if (entry.ExpiresAt < DateTimeOffset.UtcNow) return Err(410, "expired_code");
        if (entry.Grant.Limit) return Err(409, "computer_limit_reached");
        store.Codes.Remove(code); // single use
        return Results.Json(store.NewDevice(body.Device?.Name, entry.Grant));
    }
});

// ---- The device ----
app.MapGet("/api/device/state", (HttpContext ctx) =>
{
    lock (store) return store.ByToken(DeviceHub.TokenOf(ctx)) is { } d ? Results.Json(store.State(d)) : unauthorized;
});

app.MapPost("/api/device/sign-out", async (HttpContext ctx) =>
{
    Device? d;
    lock (store)
    {
        d = store.ByToken(DeviceHub.TokenOf(ctx));
        if (d is null) return unauthorized;
        store.Update(d = d with { SignedInMemberId = null });
    }
    await DeviceGroup(d.Id).SendAsync("sessionEnded");
    return Results.NoContent();
});

// The device unpairs itself, so it is told by this answer, not by a revoked push.
app.MapDelete("/api/device", (HttpContext ctx) =>
{
    lock (store)
    {
        var token = DeviceHub.TokenOf(ctx);
        if (store.ByToken(token) is null) return unauthorized;
        store.Devices.Remove(token!);
    }
    return Results.NoContent();
});

app.MapPost("/api/device/crash-reports", (HttpContext ctx, JsonElement reports) =>
{
    lock (store)
    {
        if (store.ByToken(DeviceHub.TokenOf(ctx)) is null) return unauthorized;
        if (reports.ValueKind != JsonValueKind.Array) return Err(400, "invalid_body");
        var accepted = new List<string>();
        foreach (var report in reports.EnumerateArray())
        {
            store.CrashReports.Add(report.Clone());
            if (report.ValueKind == JsonValueKind.Object && report.TryGetProperty("id", out var id)) accepted.Add(id.ToString());
        }
        return Results.Json(new { accepted });
    }
});

app.MapPost("/api/device/sign-in/requests", (HttpContext ctx) =>
{
    lock (store)
    {
        if (store.ByToken(DeviceHub.TokenOf(ctx)) is not { } d) return unauthorized;
        if (store.RateLimited(ticket: true)) return Err(429, "too_many_attempts");
        var ticket = Store.NewToken(16);
        var expiresAt = DateTimeOffset.UtcNow + Store.TicketLife;
        store.Tickets[ticket] = (d.Id, expiresAt);
        var qr = Store.QrDataUrl($"{ctx.Request.Scheme}://{ctx.Request.Host}/sign-in?ticket={ticket}");
        return Results.Json(new { ticket, qrPng = qr, expiresAt });
    }
});

// ---- Signals ----
app.MapPost("/api/signals", async (HttpContext ctx, SignalRequest body) =>
{
    Signal signal;
    lock (store)
    {
        if (store.ByToken(DeviceHub.TokenOf(ctx)) is not { } d) return unauthorized;
        var requester = d.MemberId ?? d.SignedInMemberId;
        if (requester is null && (store.Office.Settings.RequireSignedInSender || d.Role == "shared"))
            return Err(403, "sign_in_required");
        if (store.Types.FirstOrDefault(t => t.Id == body.TypeId) is not { Active: true } type) return Err(403, "type_not_allowed");
        var roomId = body.RoomId ?? d.RoomId;
        if (!store.Rooms.Any(r => r.Id == roomId && r.Active)) return Err(404, "room_not_found");
        if (store.Signals.Any(s => s.IsActive && s.RoomId == roomId && s.TypeId == type.Id)) return Err(409, "duplicate_active");
        var recipients = body.RecipientIds ?? [];
        if (recipients.Count == 0 && !store.Members.Any(m => m.IsProviderDept && m.Active && m.OnShift))
            return Err(422, "department_empty");
        signal = new Signal("sig_" + Store.NewToken(12), roomId!, type.Id, requester,
            recipients.Count == 1 ? recipients[0] : null, recipients, "waiting", null, null,
            string.IsNullOrWhiteSpace(body.Note) ? null : body.Note, DateTimeOffset.UtcNow);
        store.Signals.Add(signal);
    }
    await office.SendAsync("signalCreated", signal);
    return Results.Json(signal);
});

app.MapMethods("/api/signals/{id}", ["PATCH"], async (HttpContext ctx, string id, PatchRequest body) =>
{
    Signal signal;
    lock (store)
    {
        if (store.ByToken(DeviceHub.TokenOf(ctx)) is not { } d) return unauthorized;
        var index = store.Signals.FindIndex(s => s.Id == id);
        if (index < 0) return Err(404, "not_found");
        var s = store.Signals[index];
        if (!s.IsActive) return Err(409, "already_cleared");
        var me = d.MemberId ?? d.SignedInMemberId;
        signal = body.Action switch
        {
            "acknowledge" => s with { Status = "acknowledged", AcknowledgedBy = me, ProviderId = me ?? s.ProviderId },
            "done" => s with { Status = "done", ClearedBy = "manual" },
            "cancel" => s with { Status = "canceled" },
            _ => s,
        };
        if (ReferenceEquals(signal, s)) return Err(400, "invalid_action");
        store.Signals[index] = signal;
    }
    await office.SendAsync("signalUpdated", signal);
    return Results.Json(signal);
});

// ---- /stub/: what a phone or the admin console would do (no auth) ----
app.MapPost("/stub/pair/approve", (GrantRequest body) =>
{
    lock (store)
    {
        if (body.ClaimToken is null || !store.Claims.TryGetValue(body.ClaimToken, out var c) || c.ExpiresAt < DateTimeOffset.UtcNow)
            return Err(404, "not_found");
        if (body.Limit) { c.Limit = true; return Results.Json(new { claimToken = body.ClaimToken, limit = true }); }
        if (c.Result != null) return Err(409, "already_approved");
        if (store.Check(body.Grant) is { } error) return Err(400, error);
        c.Result = store.NewDevice(c.Info.Name, body.Grant);
        return Results.Json(c.Result);
    }
});

// The live claims and tickets, so that curl can find the one behind the app's QR.
app.MapGet("/stub/pair/requests", () =>
{
    lock (store)
        return Results.Json(store.Claims.Where(kv => kv.Value.Result is null && !kv.Value.Limit && kv.Value.ExpiresAt > DateTimeOffset.UtcNow)
            .Select(kv => new { claimToken = kv.Key, device = kv.Value.Info, expiresAt = kv.Value.ExpiresAt }).ToList());
});

app.MapGet("/stub/sign-in/requests", () =>
{
    lock (store)
        return Results.Json(store.Tickets.Where(kv => kv.Value.ExpiresAt > DateTimeOffset.UtcNow)
            .Select(kv => new { ticket = kv.Key, deviceId = kv.Value.DeviceId, expiresAt = kv.Value.ExpiresAt }).ToList());
});

app.MapPost("/stub/pair/codes", (GrantRequest body) =>
{
    lock (store)
    {
        if (!body.Limit && store.Check(body.Grant) is { } error) return Err(400, error);
        var code = Store.NewCode();
        var expiresAt = DateTimeOffset.UtcNow + Store.CodeLife;
        store.Codes[code] = (body.Grant, expiresAt);
        return Results.Json(new { code = code[..4] + "-" + code[4..], expiresAt });
    }
});

app.MapPost("/stub/pair/devices", (GrantRequest body) =>
{
    lock (store) return store.Check(body.Grant) is { } error ? Err(400, error) : Results.Json(store.NewDevice(body.Name ?? "Stub device", body.Grant));
});

app.MapGet("/stub/devices", () =>
{
    lock (store) return Results.Json(store.Devices.Select(kv => new { deviceToken = kv.Key, device = kv.Value }).ToList());
});

app.MapPost("/stub/devices/{id}/revoke", async (string id) =>
{
    lock (store)
    {
        if (store.TokenOfDevice(id) is not { } token) return Err(404, "not_found");
        store.Devices.Remove(token);
    }
    await DeviceGroup(id).SendAsync("revoked");
    return Results.NoContent();
});

app.MapPost("/stub/sign-in/approve", async (SignInApproval body) =>
{
    Device device;
    Member member;
    lock (store)
    {
        if (body.Ticket is null || !store.Tickets.TryGetValue(body.Ticket, out var t) || t.ExpiresAt < DateTimeOffset.UtcNow)
            return Err(404, "not_found");
        if (store.MemberById(body.MemberId) is not { Active: true } m) return Err(400, "unknown_member");
        if (store.TokenOfDevice(t.DeviceId) is not { } token) return Err(404, "device_not_found");
        store.Tickets.Remove(body.Ticket);
        store.Devices[token] = device = store.Devices[token] with { SignedInMemberId = m.Id };
        member = m;
    }
    await DeviceGroup(device.Id).SendAsync("sessionStarted", device, member);
    return Results.Json(new { device, member });
});

app.MapPost("/stub/members/{id}", async (string id, MemberPatch p) =>
{
    Member member;
    lock (store)
    {
        var index = store.Members.FindIndex(m => m.Id == id);
        if (index < 0) return Err(404, "not_found");
        var m = store.Members[index];
        store.Members[index] = member = m with
        {
            Name = p.Name ?? m.Name, Status = p.Status ?? m.Status, OnShift = p.OnShift ?? m.OnShift,
            Active = p.Active ?? m.Active, Alerts = p.Alerts ?? m.Alerts,
        };
    }
    await office.SendAsync("memberUpdated", member);
    return Results.Json(member);
});

app.MapPost("/stub/rooms/{id}", async (string id, RoomPatch p) =>
{
    List<Room> rooms;
    lock (store)
    {
        var index = store.Rooms.FindIndex(r => r.Id == id);
        if (index < 0) return Err(404, "not_found");
        var r = store.Rooms[index];
        store.Rooms[index] = r with { Name = p.Name ?? r.Name, Active = p.Active ?? r.Active };
        rooms = [.. store.Rooms];
    }
    await office.SendAsync("roomsUpdated", rooms);
    return Results.Json(rooms);
});

app.MapPost("/stub/types/{id}", async (string id, TypePatch p) =>
{
    List<SignalType> types;
    lock (store)
    {
        var index = store.Types.FindIndex(t => t.Id == id);
        if (index < 0) return Err(404, "not_found");
        var t = store.Types[index];
        store.Types[index] = t with
        {
            Label = p.Label ?? t.Label, Color = p.Color ?? t.Color, Priority = p.Priority ?? t.Priority,
            SortOrder = p.SortOrder ?? t.SortOrder, Active = p.Active ?? t.Active,
        };
        types = [.. store.Types];
    }
    await office.SendAsync("typesUpdated", types);
    return Results.Json(types);
});

app.MapPost("/stub/office", async (OfficePatch p) =>
{
    Office changed;
    lock (store)
    {
        var o = store.Office;
        store.Office = changed = o with
        {
            Id = p.Id ?? o.Id, Name = p.Name ?? o.Name, Vertical = p.Vertical ?? o.Vertical,
            Settings = new OfficeSettings(p.RequireSignedInSender ?? o.Settings.RequireSignedInSender),
        };
    }
    await office.SendAsync("officeUpdated", changed);
    return Results.Json(changed);
});

app.MapPost("/stub/subscription/lapse", async () =>
{
    await office.SendAsync("subscriptionLapsed");
    return Results.NoContent();
});

app.MapPost("/stub/release", async (ReleaseRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.Version)) return Err(400, "invalid_version");
    var release = new DesktopRelease(new WindowsRelease(body.Version));
    lock (store) store.Release = release;
    await office.SendAsync("desktopRelease", release);
    return Results.Json(release);
});

app.MapGet("/stub/crash-reports", () =>
{
    lock (store) return Results.Json(store.CrashReports.ToList());
});

app.Run();

record RedeemRequest(string? Code, PairDeviceInfo? Device);
record SignalRequest(string? RoomId, string? TypeId, List<string>? RecipientIds, string? Note);
record PatchRequest(string? Action);
record GrantRequest(string? ClaimToken, string? Role, string? RoomId, string? MemberId, bool Limit, string? Name)
{
    public Grant Grant => new(Role, RoomId, MemberId, Limit);
}
record SignInApproval(string? Ticket, string? MemberId);
record MemberPatch(string? Name, string? Status, bool? OnShift, bool? Active, Alerts? Alerts);
record RoomPatch(string? Name, bool? Active);
record TypePatch(string? Label, string? Color, int? Priority, int? SortOrder, bool? Active);
record OfficePatch(string? Id, string? Name, string? Vertical, bool? RequireSignedInSender);
record ReleaseRequest(string? Version);

/// <summary>The device hub: groups each connection by its device and office, and sends a snapshot on connect.</summary>
public sealed class DeviceHub(Store store) : Hub
{
    public override async Task OnConnectedAsync()
    {
        StateResponse? state;
        lock (store) state = store.ByToken(TokenOf(Context.GetHttpContext()!)) is { } d ? store.State(d) : null;
        if (state is null) { Context.Abort(); return; }
        await Groups.AddToGroupAsync(Context.ConnectionId, "dev:" + state.Device.Id);
        await Groups.AddToGroupAsync(Context.ConnectionId, store.OfficeGroup);
        await Clients.Caller.SendAsync("snapshot", state);
    }

    /// <summary>The device token: `Authorization: Bearer ...`, or the `access_token` query string (SignalR).</summary>
    public static string? TokenOf(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return header[7..].Trim();
        var query = ctx.Request.Query["access_token"].ToString();
        return query.Length > 0 ? query : null;
    }
}
