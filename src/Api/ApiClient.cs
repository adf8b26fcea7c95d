/*
 * Wraps the server's JSON HTTP API. Each public method names a verb and a path and hands off to
 * SendAsync. SendAsync builds the request, adds the bearer token when one was given, serializes
 * any body with web defaults and maps the reply. A failed reply becomes an ApiException carrying
 * the server's "error" field or "http_<status>". A 401 on a call that sent a token first fires
 * OnDeviceTokenRevoked. Crash reports skip serialization through RawJson, so their stored text
 * goes out unchanged.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RalvoLio.Windows.Api;

/// <summary>An error answer from the server: its HTTP status and its <c>{"error": code}</c>.</summary>
public sealed class ApiException(int statusCode, string errorCode)
    : Exception($"API error {statusCode}: {errorCode}")
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
}

/// <summary>
/// The RalvoLio HTTP API. Calls with a device token send it as a bearer; a 401 on such a call
/// means the token is no longer valid, reported once per call through <see cref="OnDeviceTokenRevoked"/>.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>The server address: RALVOLIO_SERVER when set, else the production server.</summary>
    public static string DefaultServer =>
        Environment.GetEnvironmentVariable("RALVOLIO_SERVER") is { Length: > 0 } server ? server : "https://app.example";

    /// <summary>
    /// RealtimeClient also uses these options for hub payloads, so REST replies and hub messages
    /// bind the same way: camelCase names, read case-insensitively.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A request that takes longer than 20 seconds is cancelled by HttpClient and surfaces as a
    /// cancellation exception, not an ApiException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Null for pairing calls: they send no Authorization header and never raise
    /// OnDeviceTokenRevoked.
    /// </summary>
    private readonly string? _token;

    public ApiClient(string baseUrl, string? token = null)
    {
        BaseUrl = baseUrl;
        _token = token;
    }

    public string BaseUrl { get; }
    public Action? OnDeviceTokenRevoked { get; set; }

    public Task<PairRequestResponse> PairRequestAsync(PairDeviceInfo device) =>
        SendAsync<PairRequestResponse>(HttpMethod.Post, "/api/pair/requests", device);

    /// <summary>
    /// The claim token is escaped so a value containing '/' or '?' stays a single path segment.
    /// </summary>
    public Task<PairPollResponse> PairRequestPollAsync(string claimToken) =>
        SendAsync<PairPollResponse>(HttpMethod.Get, "/api/pair/requests/" + Uri.EscapeDataString(claimToken));

    public Task<PairRedeemResponse> PairRedeemAsync(string code, PairDeviceInfo device) =>
        SendAsync<PairRedeemResponse>(HttpMethod.Post, "/api/pair/redeem", new { code, device });

    public Task<StateResponse> GetStateAsync() => SendAsync<StateResponse>(HttpMethod.Get, "/api/device/state");

    public Task DeviceSignOutAsync(CancellationToken cancellationToken = default) =>
        SendAsync<object>(HttpMethod.Post, "/api/device/sign-out", null, cancellationToken);

    public Task RevokeCurrentDeviceAsync() => SendAsync<object>(HttpMethod.Delete, "/api/device");

    public Task<SignInTicketResponse> SignInRequestAsync() =>
        SendAsync<SignInTicketResponse>(HttpMethod.Post, "/api/device/sign-in/requests");

    public Task<Signal> CreateSignalAsync(string roomId, string typeId, IReadOnlyList<string> recipientIds, string? note) =>
        SendAsync<Signal>(HttpMethod.Post, "/api/signals", new { roomId, typeId, recipientIds, note });

    public Task<Signal> PatchSignalAsync(string signalId, string action) =>
        SendAsync<Signal>(new HttpMethod("PATCH"), "/api/signals/" + Uri.EscapeDataString(signalId), new { action });

    /// <summary>Sends the stored wire reports as one JSON array; returns the ids the server accepted.</summary>
    public async Task<IReadOnlyList<string>> SendRawCrashReportsAsync(IReadOnlyList<string> reports)
    {
        // Each report is already JSON text, so joining with commas forms an array: two reports A
        // and B give "[A,B]", and none gives "[]".
        var body = "[" + string.Join(",", reports) + "]";
        var answer = await SendAsync<CrashReportsAnswer>(HttpMethod.Post, "/api/device/crash-reports", new RawJson(body))
            .ConfigureAwait(false);
        return answer.Accepted;
    }

    private sealed class CrashReportsAnswer
    {
        public List<string> Accepted { get; set; } = [];
    }

    /// <summary>
    /// A marker body: SendAsync sends Text as it stands instead of serializing the record, which
    /// would wrap it as {"text": ...}.
    /// </summary>
    private sealed record RawJson(string Text);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);
        if (_token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body != null)
        {
            var json = body is RawJson raw ? raw.Text : JsonSerializer.Serialize(body, Json);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so an error reply can be searched for its code.
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            // Only calls that carried a token report revocation. The callback runs on whatever
            // thread the await resumed on, before the exception is thrown.
            if (status == 401 && _token != null) OnDeviceTokenRevoked?.Invoke();
            // A 403 with {"error":"forbidden"} throws code "forbidden"; a 502 with an HTML page
            // throws "http_502".
            throw new ApiException(status, ErrorCodeOf(text) ?? "http_" + status);
        }
        // An empty successful body, such as a reply to sign-out, returns default, which is null
        // for reference types.
        if (string.IsNullOrWhiteSpace(text)) return default!;
        try
        {
            // A literal JSON null deserializes to null and is reported as bad_response, the same
            // as malformed JSON.
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw new ApiException((int)response.StatusCode, "bad_response");
        }
        catch (JsonException)
        {
            throw new ApiException((int)response.StatusCode, "bad_response");
        }
    }

    /// <summary>
    /// Returns null for text that is not JSON, a root that is not an object, a missing field, or a
    /// non-string value. The last two throw InvalidOperationException from TryGetProperty or
    /// GetString, and the catch turns that into null.
    /// </summary>
    private static string? ErrorCodeOf(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();
}
