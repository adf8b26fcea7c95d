/*
 * Keeps one setup QR image and its claim token ready in memory, using a WinForms timer that ticks
 * once a second. Start requests a token at once if none is live, then starts the timer. Each tick
 * requests a new one only when the token is missing or close to expiry, no request is running, and
 * the retry delay since the last attempt has passed. MintAsync decodes the returned QR, swaps in
 * the new image and token and sets the expiry locally. TakeSnapshot gives callers a clone of the
 * image, so later swaps do not touch their copy.
 */
using RalvoLio.Windows.Api;
using RalvoLio.Windows.UI;

namespace RalvoLio.Windows.Services;

/// <summary>
/// Keeps the first-run setup QR warm while the wizard's welcome step is open.
/// The setup token is only held in memory.
/// </summary>
public sealed class SetupQrPrewarmer : IDisposable
{
    private static string DefaultServer => ApiClient.DefaultServer;

    private readonly ApiClient _api = new(DefaultServer);
    private readonly System.Windows.Forms.Timer _timer;
    private DateTime _lastAttempt = DateTime.MinValue;
    private bool _minting;
    /// <summary>
    /// Delay between attempts. It starts at RetrySeconds and is reset on success. Failures set it
    /// again, and an incomplete response leaves it unchanged.
    /// </summary>
    private int _retryAfterSeconds = RetrySeconds;

    // Server `pairRequest` TTL is 270s; a token counts as live while more than 15s remain.
    private const int SetupQrTtlSeconds = 270;
    private const int RetrySeconds = 8;
    /// <summary>
    /// Used only when an ApiException carries the error code "too_many_attempts".
    /// </summary>
    private const int RateLimitedRetrySeconds = 30;
    private Image? _image;
    private string? _token;
    private DateTimeOffset _expiresAt;

    public SetupQrPrewarmer()
    {
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// The token counts as live only while more than 15 s remain. If it expires at 12:04:30, at
    /// 12:04:15 exactly 15 s remain, so it is no longer live and the next tick requests a new one.
    /// </summary>
    private bool HasLiveToken =>
        _token != null && _image != null && (_expiresAt - DateTimeOffset.UtcNow) > TimeSpan.FromSeconds(15);

    public string? CurrentToken => HasLiveToken ? _token : null;

    public void Start()
    {
        if (!HasLiveToken && !_minting)
            _ = MintAsync();

        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    public (Image Image, string Token, DateTimeOffset ExpiresAt)? TakeSnapshot()
    {
        if (!HasLiveToken) return null;
        // The clone matters because MintAsync disposes _image when it replaces it, which would
        // break a caller still holding the shared instance.
        return ((Image)_image!.Clone(), _token!, _expiresAt);
    }

    private void Tick()
    {
        if (HasLiveToken || _minting)
            return;

        // Because the test is <=, an attempt exactly 8 s ago still waits. With 1 s ticks the next
        // try usually comes about 9 s after the last one started.
        if ((DateTime.UtcNow - _lastAttempt).TotalSeconds <= _retryAfterSeconds)
            return;

        _ = MintAsync();
    }

    private async Task MintAsync()
    {
        // Start and Tick can both reach this. The flag is set before the first await, so a second
        // call made while a request is in flight returns here.
        if (_minting)
            return;

        _minting = true;
        // The retry delay is measured from the start of the attempt, not from when it failed.
        _lastAttempt = DateTime.UtcNow;

        try
        {
            var response = await _api.PairRequestAsync(PairForm.DeviceInfo());
            var image = QrImage.FromDataUrl(response.QrPng);

            // On an incomplete response the decoded image is disposed and the previous token is
            // kept.
            if (image == null || string.IsNullOrEmpty(response.ClaimToken))
            {
                image?.Dispose();
                return;
            }

            _image?.Dispose();
            _image = image;
            _token = response.ClaimToken;
            // The expiry counts from when the response arrived, using the constant TTL, not a
            // value from the server.
            _expiresAt = DateTimeOffset.UtcNow.AddSeconds(SetupQrTtlSeconds);
            _retryAfterSeconds = RetrySeconds;
        }
        catch (ApiException ex)
        {
            _retryAfterSeconds = ex.ErrorCode == "too_many_attempts"
                ? RateLimitedRetrySeconds
                : RetrySeconds;
        }
        catch
        {
            _retryAfterSeconds = RetrySeconds;
        }
        finally
        {
            // Runs on every path, so a failed request never blocks later ticks.
            _minting = false;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _api.Dispose();
        _image?.Dispose();
    }
}
