using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RalvoLio.Windows.Services;

namespace RalvoLio.Tests;

/// <summary>
/// The built stubs/Server, started once on a free loopback port for every test that needs it;
/// RALVOLIO_SERVER points the app at it. Stub calls stand in for the phone and the admin side.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public string Url { get; }

    public StubServer() : this(RepoRoot()) { }

    /// <summary>The checkout this file was compiled from, wherever the test build was put.</summary>
    private static string RepoRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", ".."));

    private StubServer(string root)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "Server", "bin"), "RalvoLio.StubServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(dll)!,
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("RALVOLIO_SERVER", Url);
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try { _http.GetAsync(Url + "/stub/devices").Result.EnsureSuccessStatusCode(); break; }
            catch when (DateTime.UtcNow < until) { Thread.Sleep(200); }
        }
    }

    /// <summary>Sends a JSON call to the server and returns the parsed answer (null for no body).</summary>
    public JsonElement? Call(string method, string path, object? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
        if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = _http.SendAsync(request).Result;
        var text = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{(int)response.StatusCode} {text}");
        return text.Length == 0 ? null : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>A new device paired straight on the server, e.g. another room sending signals.</summary>
    public string DeviceToken(string role, string? roomId = null, string? memberId = null) =>
        Call("POST", "/stub/pair/devices", new { role, roomId, memberId })!.Value.GetProperty("deviceToken").GetString()!;

    /// <summary>Pairs the app of the current AppHome as a new device, saved as the pairing window saves it.</summary>
    public (string Token, string DeviceId) PairApp(string role, string? roomId = null, string? memberId = null)
    {
        var answer = Call("POST", "/stub/pair/devices", new { role, roomId, memberId })!.Value;
        var token = answer.GetProperty("deviceToken").GetString()!;
        var deviceId = answer.GetProperty("device").GetProperty("id").GetString()!;
        TokenStore.SaveToken(token);
        TokenStore.SaveConfig(new PairingConfig { BaseUrl = Url, Role = role, RoomId = roomId, MemberId = memberId, DeviceId = deviceId });
        return (token, deviceId);
    }

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _http.Dispose();
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<StubServer>;
