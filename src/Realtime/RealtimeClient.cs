/*
 * Keeps a SignalR hub connection alive for each Start in a background loop. Each pass builds a
 * fresh HubConnection, starts it and waits until it closes or the run is cancelled. It then
 * disposes the connection and pauses before trying again. Every Start creates its own
 * CancellationTokenSource and swaps it in under _gate, which retires the previous loop. Hub
 * messages and state events pass through Raise with their run's token, so late callbacks from a
 * retired loop are dropped. Disconnected is reported only when Stop ended the loop and no newer
 * run has begun.
 */
using System.Net.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using RalvoLio.Windows.Api;

namespace RalvoLio.Windows.Realtime;

public enum RealtimeConnectionState { Connecting, Connected, Reconnecting, Disconnected }

/// <summary>
/// The device's live connection to the server's SignalR hub. After Start it connects, and
/// reconnects by itself whenever the connection drops or is refused, until Stop. Events are
/// raised on SignalR's threads.
/// </summary>
public sealed class RealtimeClient : IDisposable
{
    /// <summary>
    /// A fixed pause between attempts with no backoff: an unreachable server is tried roughly once
    /// every three seconds plus connect time.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    private readonly object _gate = new();
    /// <summary>
    /// The current run's source, replaced by Start and cleared by Stop. RunAsync reads it to decide
    /// whether it may report Disconnected.
    /// </summary>
    private CancellationTokenSource? _run;

    public event Action<RealtimeConnectionState>? ConnectionChanged;
    public event Action? Revoked;
    public event Action? UpgradeUnauthorized;
    public event Action? SubscriptionLapsed;
    public event Action<DesktopRelease>? DesktopReleaseAnnounced;
    public event Action<StateResponse>? SnapshotReceived;
    public event Action<Signal>? SignalCreated;
    public event Action<Signal>? SignalUpdated;
    public event Action<Member>? MemberUpdated;
    public event Action<Office>? OfficeUpdated;
    public event Action<List<Room>>? RoomsUpdated;
    public event Action<List<SignalType>>? TypesUpdated;
    public event Action<Device, Member>? SessionStarted;
    public event Action? SessionEnded;

    public void Start(string baseUrl, string token)
    {
        var run = new CancellationTokenSource();
        lock (_gate)
        {
            // Cancelling the previous run here silences its loop and callbacks before the new loop
            // reports anything.
            _run?.Cancel();
            _run = run;
        }
        _ = Task.Run(() => RunAsync(baseUrl.TrimEnd('/') + "/hubs/device", token, run.Token));
    }

    /// <summary>Ends the connection without waiting for it, so it is safe inside an event handler.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _run?.Cancel();
            _run = null;
        }
    }

    private async Task RunAsync(string url, string token, CancellationToken stop)
    {
        // The first pass reports Connecting; each later pass reports Reconnecting.
        var state = RealtimeConnectionState.Connecting;
        while (!stop.IsCancellationRequested)
        {
            Raise(stop, () => ConnectionChanged?.Invoke(state));
            // A new connection is built for every attempt, because the old one is disposed after
            // each pass.
            var connection = Build(url, token, stop);
            // Running continuations asynchronously keeps the loop from resuming inline on
            // SignalR's Closed callback thread.
            var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.Closed += _ => { closed.TrySetResult(true); return Task.CompletedTask; };
            try
            {
                await connection.StartAsync(stop).ConfigureAwait(false);
                Raise(stop, () => ConnectionChanged?.Invoke(RealtimeConnectionState.Connected));
                // The registration lets Stop end the wait. Disposing it afterwards removes the
                // callback from the token.
                using (stop.Register(() => closed.TrySetResult(true)))
                    await closed.Task.ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("401"))
            {
                // A 401 refused at connect arrives as an HttpRequestException whose message
                // contains "401". The loop still retries after the delay.
                Raise(stop, () => UpgradeUnauthorized?.Invoke());
            }
            catch
            {
                // Unreachable or dropped: retried below.
            }
            // Disposal is not awaited, so the retry delay starts at once.
            _ = connection.DisposeAsync();
            state = RealtimeConnectionState.Reconnecting;
            // Stop cuts the delay short, and the while condition then ends the loop.
            try { await Task.Delay(RetryDelay, stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // After a plain Stop only: a newer Start reports its own states, which this must not follow.
        lock (_gate)
            if (_run != null) return;
        // Invoked directly rather than through Raise, because the token is already cancelled at
        // this point.
        ConnectionChanged?.Invoke(RealtimeConnectionState.Disconnected);
    }

    private HubConnection Build(string url, string token, CancellationToken stop)
    {
        // The same token is returned on every negotiate, and payloads use ApiClient.Json to match
        // REST replies.
        var connection = new HubConnectionBuilder()
            .WithUrl(url, options => options.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .AddJsonProtocol(options => options.PayloadSerializerOptions = ApiClient.Json)
            .Build();
        void On<T>(string method, Action<T> handler) => connection.On<T>(method, value => Raise(stop, () => handler(value)));
        // Takes a getter so the event's subscribers are read when the message arrives, not when
        // the connection is built.
        void On0(string method, Func<Action?> handler) => connection.On(method, () => Raise(stop, () => handler()?.Invoke()));
        On<StateResponse>("snapshot", s => SnapshotReceived?.Invoke(s));
        On<Signal>("signalCreated", s => SignalCreated?.Invoke(s));
        On<Signal>("signalUpdated", s => SignalUpdated?.Invoke(s));
        On<Member>("memberUpdated", m => MemberUpdated?.Invoke(m));
        On<Office>("officeUpdated", o => OfficeUpdated?.Invoke(o));
        On<List<Room>>("roomsUpdated", r => RoomsUpdated?.Invoke(r));
        On<List<SignalType>>("typesUpdated", t => TypesUpdated?.Invoke(t));
        On<DesktopRelease>("desktopRelease", r => DesktopReleaseAnnounced?.Invoke(r));
        // Registered directly because the On helper handles only single-argument messages.
        connection.On<Device, Member>("sessionStarted", (d, m) => Raise(stop, () => SessionStarted?.Invoke(d, m)));
        On0("sessionEnded", () => SessionEnded);
        On0("revoked", () => Revoked);
        On0("subscriptionLapsed", () => SubscriptionLapsed);
        return connection;
    }

    /// <summary>Drops every callback of a connection that Stop (or a newer Start) has retired.</summary>
    private static void Raise(CancellationToken stop, Action action)
    {
        // Checked only once, at invocation, so an action already past this test can still run
        // after Stop.
        if (!stop.IsCancellationRequested) action();
    }

    public void Dispose() => Stop();
}
