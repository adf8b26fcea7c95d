/*
 * Runs the first-run pairing dialog. In QR mode it asks the server for a claim token and QR image,
 * shows a countdown to its local expiry, and polls the claim until it is approved. In code mode it
 * redeems a typed code directly. A one-second WinForms timer drives the QR side: it updates the
 * countdown, retries failed requests and polls on every second tick. The _requestingQr and
 * _pollInFlight flags keep these async calls from overlapping. Both paths end in CompleteSuccess,
 * which persists the token and settings, sets Result and closes the dialog with OK.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalvoLio.Windows.Api;
using RalvoLio.Windows.Services;

namespace RalvoLio.Windows.UI;

/// <summary>
/// First-run pairing window. Two modes: a setup code scanned with a phone
/// or a typed pairing code.
/// On success the device token and pairing settings are saved.
/// </summary>
public sealed class PairForm : Form
{
    /// <summary>
    /// Builds _api in the constructor and is also the base URL saved after a successful code
    /// redemption.
    /// </summary>
    private static string DefaultServer => ApiClient.DefaultServer;
    private const int FormWidth = 380;
    private const int FieldWidth = 348;
    private const int QrSize = 240;
    private const int LegalNoticeHeight = 40;

    private readonly Label _title;
    private readonly Label _hint;
    private readonly PictureBox _qrPicture;
    private readonly Label _qrCountdown;
    private readonly Label _codeLabel;
    private readonly TextBox _codeBox;
    private readonly Label _statusLabel;
    private readonly LinkLabel _legalNotice;
    private readonly RoundedButton _primaryButton;
    private readonly RoundedButton _codeModeButton;
    private readonly RoundedButton _qrModeButton;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly ApiClient _api;

    /// <summary>
    /// Checked by OnTick, OnShown and every async continuation, so results that arrive after a
    /// switch to code mode are dropped.
    /// </summary>
    private Mode _mode = Mode.Qr;
    /// <summary>
    /// Counts timer ticks only while in QR mode; its parity decides when a poll is sent.
    /// </summary>
    private int _tick;
    /// <summary>
    /// Null means there is no usable code. RequestQrAsync clears it when it starts, which pauses
    /// the countdown and polling until a new token arrives.
    /// </summary>
    private string? _qrToken;
    private DateTimeOffset _qrExpiresAt;
    /// <summary>
    /// Set for the whole of a QR request. It blocks a second request and also blocks polls against
    /// a token that is about to be replaced.
    /// </summary>
    private bool _requestingQr;
    /// <summary>
    /// Keeps at most one poll outstanding, even if the server answers more slowly than the
    /// two-second poll interval.
    /// </summary>
    private bool _pollInFlight;
    /// <summary>
    /// Starting at MinValue makes the first retry check in OnTick pass at once.
    /// </summary>
    private DateTime _lastQrAttempt = DateTime.MinValue;
    /// <summary>
    /// Seconds OnTick waits after a failed request before retrying: QrRetrySeconds normally,
    /// QrRateLimitedRetrySeconds after the server reports too many attempts.
    /// </summary>
    private int _qrRetryAfterSeconds = QrRetrySeconds;
    // Notice shown in QR mode when an approved claim could not take a seat
    // because the office has reached its computer limit.
    private string? _qrNotice;
    private const int QrRetrySeconds = 8;
    private const int QrRateLimitedRetrySeconds = 30;

    /// <summary>
    /// Stays null unless pairing succeeded; it is set just before the dialog closes with OK.
    /// </summary>
    public PairRedeemResponse? Result { get; private set; }

    private enum Mode { Qr, Code }

    /// <summary>
    /// Builds every control at DPI-scaled positions, adopts an optional prewarmed QR, starts the
    /// timer and enters QR mode. SetMode then replaces the provisional size and positions.
    /// </summary>
    public PairForm((Image Image, string Token, DateTimeOffset ExpiresAt)? prewarmed = null)
    {
        Text = Strings.Pair_WindowTitle;
        Icon = AppIcon.Shared;
        // Everything is placed in DPI-scaled client pixels, so turn off WinForms'
        // own font-based layout scaling; otherwise a 125/150% display scales twice.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = Dpi.Sz(this, FormWidth, 470);
        BackColor = Theme.Background;
        Font = Theme.BodyFont;

        _title = new Label
        {
            Text = Strings.Setup_ThisComputer,
            Font = Theme.TitleFont,
            ForeColor = Theme.Ink,
            Location = Dpi.Pt(this, 16, 16),
            AutoSize = true,
        };

        _hint = new Label
        {
            Font = Theme.LabelFont,
            ForeColor = Theme.InkSoft,
            Location = Dpi.Pt(this, 16, 44),
            Size = Dpi.Sz(this, FieldWidth, 46),
        };

        _qrPicture = new PictureBox
        {
            Location = Dpi.Pt(this, 70, 116),
            Size = Dpi.Sz(this, QrSize, QrSize),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
        };

        _qrCountdown = new Label
        {
            Font = Theme.LabelFont,
            ForeColor = Theme.InkFaint,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = Dpi.Pt(this, 16, 362),
            Size = Dpi.Sz(this, FieldWidth, 16),
        };

        _codeLabel = MakeLabel(Strings.Pair_PairingCodeLabel, 90);

        _codeBox = MakeTextBox(106, "");
        // MaxLength 9 fits the four-dash-four pattern shown here, and upper casing matches the
        // normalisation SubmitAsync applies again.
        _codeBox.PlaceholderText = "XXXX-XXXX";
        _codeBox.CharacterCasing = CharacterCasing.Upper;
        _codeBox.MaxLength = 9;

        _statusLabel = new Label
        {
            Text = "",
            Font = Theme.LabelFont,
            ForeColor = Theme.StatusUrgent,
            Location = Dpi.Pt(this, 16, 362),
            Size = Dpi.Sz(this, FieldWidth, 50),
        };

        _primaryButton = new RoundedButton
        {
            Text = Strings.Common_Pair,
            FillColor = Theme.BrandYellow,
            Size = Dpi.Sz(this, 96, 34),
        };
        // SubmitAsync handles its own exceptions, so nothing escapes this async event handler.
        _primaryButton.Click += async (_, _) => await SubmitAsync();

        _codeModeButton = new RoundedButton
        {
            Text = Strings.Pair_WithACode,
            FillColor = Theme.BrandYellow,
            TextColor = Theme.OnYellow,
            Size = Dpi.Sz(this, 160, 34),
        };
        _codeModeButton.Click += (_, _) => SetMode(Mode.Code);

        _qrModeButton = new RoundedButton
        {
            Text = Strings.Pair_SetUpByQrInstead,
            FillColor = Theme.BrandYellow,
            TextColor = Theme.OnYellow,
            Size = Dpi.Sz(this, 170, 34),
        };
        _qrModeButton.Click += (_, _) => SetMode(Mode.Qr);

        _legalNotice = new LinkLabel
        {
            Text = Strings.Pair_LegalNotice,
            Font = Theme.SmallFont,
            ForeColor = Theme.InkFaint,
            LinkColor = Theme.InkSoft,
            ActiveLinkColor = Theme.Ink,
            AutoSize = false,
            Size = Dpi.Sz(this, FieldWidth, LegalNoticeHeight),
        };
        var termsText = Strings.Legal_TermsOfService;
        var privacyText = Strings.Legal_PrivacyPolicy;
        // Link ranges are found by an ordinal search for the localized link texts inside the
        // notice. If a translation does not contain the exact phrase, that link is simply not
        // added.
        var termsStart = _legalNotice.Text.IndexOf(termsText, StringComparison.Ordinal);
        var privacyStart = _legalNotice.Text.IndexOf(privacyText, StringComparison.Ordinal);
        if (termsStart >= 0)
            _legalNotice.Links.Add(termsStart, termsText.Length, "https://app.example/terms");
        if (privacyStart >= 0)
            _legalNotice.Links.Add(privacyStart, privacyText.Length, "https://app.example/privacy");
        _legalNotice.LinkClicked += (_, e) =>
        {
            // LinkData carries the address string attached when the link was added above.
            if (e.Link?.LinkData is string url)
                LegalLinks.Open(url);
        };

        Controls.AddRange(new Control[]
        {
            _title, _hint, _qrPicture, _qrCountdown, _codeLabel, _codeBox, _statusLabel,
            _legalNotice, _primaryButton, _codeModeButton, _qrModeButton
        });

        _api = new ApiClient(DefaultServer, null);

        // A QR image, token and expiry prepared in advance are shown right away.
        if (prewarmed is { } warm)
        {
            _qrPicture.Image = warm.Image;
            _qrToken = warm.Token;
            _qrExpiresAt = warm.ExpiresAt;
        }

        // A one-second interval matches the seconds shown in the countdown.
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => OnTick();
        _timer.Start();

        // Runs after the prewarmed values are stored, so a still-valid prewarmed token is kept and
        // no new request is sent.
        SetMode(Mode.Qr);
    }

    /// <summary>
    /// Switches which controls are visible, then repositions them and resizes the client area for
    /// the chosen mode. It clears the status text on each switch.
    /// </summary>
    private void SetMode(Mode mode)
    {
        _mode = mode;
        _statusLabel.Text = "";

        var qrVisible = mode == Mode.Qr;
        _qrPicture.Visible = _qrCountdown.Visible = qrVisible;
        _codeModeButton.Visible = qrVisible;
        _qrModeButton.Visible = _primaryButton.Visible = !qrVisible;
        _codeLabel.Visible = _codeBox.Visible = !qrVisible;

        if (qrVisible)
        {
            // "Set up by QR" from the code screen needs a code generated now.
            // A live, unexpired code is kept as it is.
            _title.Text = Strings.Setup_ThisComputer;
            _hint.Text = Strings.Pair_QrHint;
            _hint.Size = Dpi.Sz(this, FieldWidth, 66);
            // Restores the computer-limit notice that was cleared above, so the notice survives a
            // round trip through code mode.
            _statusLabel.Text = _qrNotice ?? "";
            _statusLabel.Location = Dpi.Pt(this, 16, 382);
            _codeModeButton.Location = Dpi.Pt(this, 110, 440);
            _legalNotice.Location = Dpi.Pt(this, 16, 486);
            ClientSize = Dpi.Sz(this, FormWidth, 542);
            Dpi.FitToWorkArea(this, WorkAreaScrollOwner.Form);
            // With no accept button in QR mode, Enter does nothing. In code mode Enter triggers
            // the Pair button.
            AcceptButton = null;
            if (_qrToken == null || _qrExpiresAt <= DateTimeOffset.UtcNow)
                _ = RequestQrAsync();
        }
        else
        {
            _title.Text = Strings.Pair_ThisDeviceTitle;
            _hint.Text = Strings.Pair_EnterCodeHint;
            _hint.Size = Dpi.Sz(this, FieldWidth, 34);
            _statusLabel.Location = Dpi.Pt(this, 16, 150);
            var buttonsY = 208;
            _qrModeButton.Location = Dpi.Pt(this, 16, buttonsY);
            _primaryButton.Location = Dpi.Pt(this, 268, buttonsY);
            _primaryButton.Text = Strings.Common_Pair;
            _legalNotice.Location = Dpi.Pt(this, 16, buttonsY + 42);
            // With buttonsY = 208 this gives a height of 208 + 42 + 40 + 16 = 306 before DPI
            // scaling.
            ClientSize = Dpi.Sz(this, FormWidth, buttonsY + 42 + LegalNoticeHeight + 16);
            Dpi.FitToWorkArea(this, WorkAreaScrollOwner.Form);
            AcceptButton = _primaryButton;
            _codeBox.Focus();
        }
    }

    private Label MakeLabel(string text, int y) => new()
    {
        Text = text,
        Font = Theme.LabelFont,
        ForeColor = Theme.InkSoft,
        Location = Dpi.Pt(this, 16, y),
        AutoSize = true,
    };

    private TextBox MakeTextBox(int y, string value)
    {
        return new TextBox
        {
            Text = value,
            Font = Theme.BodyFont,
            BackColor = Theme.Card,
            ForeColor = Theme.Ink,
            BorderStyle = BorderStyle.FixedSingle,
            Location = Dpi.Pt(this, 16, y),
            Size = Dpi.Sz(this, FieldWidth, 26),
        };
    }

    /// <summary>
    /// Leaves the form alone in code mode, where the code box should keep the focus SetMode gave
    /// it.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_mode != Mode.Qr)
            return;

        // Once the window has rendered, clear the initial focus and scroll
        // back to the top so the pairing view is shown from its start.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed || _mode != Mode.Qr)
                return;
            ActiveControl = null;
            AutoScrollPosition = Point.Empty;
        }));
    }

    /// <summary>
    /// Each tick in QR mode either retries a missing code or refreshes the countdown and, on even
    /// ticks, polls the claim.
    /// </summary>
    private void OnTick()
    {
        if (IsDisposed || _mode != Mode.Qr)
            return;
        _tick++;

        if (_qrToken == null)
        {
            // A failed QR attempt must not freeze this window: retry so it
            // recovers on its own once the server is reachable again.
            if (!_requestingQr && (DateTime.UtcNow - _lastQrAttempt).TotalSeconds > _qrRetryAfterSeconds)
                _ = RequestQrAsync();
            return;
        }

        UpdateQrCountdown();
        if (_tick % 2 == 0) // 2s poll
            _ = PollQrAsync();
    }

    /// <summary>
    /// AppVersion keeps the part before any '+', so "1.2.3+abc" becomes "1.2.3". Locale is null
    /// when the UI culture name is empty.
    /// </summary>
    internal static PairDeviceInfo DeviceInfo() => new()
    {
        Kind = "desktop_win",
        Name = Environment.MachineName,
        Model = Environment.OSVersion.VersionString,
        AppVersion = Application.ProductVersion.Split('+')[0],
        Locale = System.Globalization.CultureInfo.CurrentUICulture.Name is { Length: > 0 } l ? l : null,
    };

    /// <summary>
    /// Returns at once if a request is already running or the form is gone. While it runs it holds
    /// _requestingQr and shows a "getting code" message in the countdown label.
    /// </summary>
    private async Task RequestQrAsync()
    {
        if (_requestingQr || IsDisposed)
            return;
        _requestingQr = true;
        _lastQrAttempt = DateTime.UtcNow;
        _qrToken = null;
        _qrCountdown.Text = Strings.Pair_GettingFreshCode;
        try
        {
            var response = await _api.PairRequestAsync(DeviceInfo());
            // A dropped response leaves _qrToken null, so returning to QR mode later starts a new
            // request.
            if (IsDisposed || _mode != Mode.Qr)
                return;
            Image? image = QrImage.FromDataUrl(response.QrPng);
            if (image is null || string.IsNullOrEmpty(response.ClaimToken))
            {
                image?.Dispose();
                // A missing image or token is sent into the ApiException branch below, so it is
                // reported and retried like any other failed request.
                throw new ApiException(502, "bad_response");
            }
            // The new image is installed before the old one is disposed, so the picture box never
            // holds a disposed image.
            var old = _qrPicture.Image;
            _qrPicture.Image = image;
            old?.Dispose();
            _qrToken = response.ClaimToken;
            // Treat the code as expiring after 270 seconds so it is refreshed
            // before it goes stale.
            _qrExpiresAt = DateTimeOffset.UtcNow.AddSeconds(270);
            // A success resets the backoff, so the next failure waits the normal delay.
            _qrRetryAfterSeconds = QrRetrySeconds;
            _statusLabel.Text = _qrNotice ?? "";
            UpdateQrCountdown();
        }
        catch (ApiException ex)
        {
            // Only this error code gets the longer retry delay. Every other server error uses the
            // normal one.
            var limited = ex.ErrorCode == "too_many_attempts";
            _qrRetryAfterSeconds = limited ? QrRateLimitedRetrySeconds : QrRetrySeconds;
            if (IsDisposed)
                return;
            _qrCountdown.Text = limited
                ? Strings.Pair_TooManyAttempts
                : Strings.Pair_CouldntGetSetupCode(ex.ErrorCode);
        }
        catch
        {
            _qrRetryAfterSeconds = QrRetrySeconds;
            if (!IsDisposed)
                _qrCountdown.Text = Strings.Qr_CouldntReachServerRetry;
        }
        finally
        {
            // Clearing the flag lets OnTick retry and PollQrAsync resume.
            _requestingQr = false;
        }
    }

    /// <summary>
    /// Example: with 245 seconds remaining, TotalMinutes is about 4.08 and Seconds is 5, so the
    /// label reads 4:05. Once the time has run out it requests a new code, which is a no-op if a
    /// request is already running.
    /// </summary>
    private void UpdateQrCountdown()
    {
        if (_qrToken == null)
            return;
        var remaining = _qrExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            _ = RequestQrAsync();
            return;
        }
        _qrCountdown.Text = Strings.Qr_CodeRefreshesIn($"{(int)remaining.TotalMinutes}:{remaining.Seconds:00}");
    }

    private async Task PollQrAsync()
    {
        // The token is captured so that a response is ignored if a new code replaced it while the
        // poll was in flight.
        var token = _qrToken;
        if (token == null || _pollInFlight || _requestingQr)
            return;
        _pollInFlight = true;
        try
        {
            var response = await _api.PairRequestPollAsync(token);
            if (IsDisposed || _mode != Mode.Qr || token != _qrToken)
                return;
            // Any other status, or an approval without a device token, is ignored, and polling
            // continues on later ticks.
            if (response.Status == "approved" && !string.IsNullOrEmpty(response.DeviceToken))
            {
                // Fields the server left out fall back to empty objects and the "shared" role, so
                // CompleteSuccess can read Office.Name and Device.Id without null checks.
                CompleteSuccess(_api.BaseUrl, new PairRedeemResponse
                {
                    DeviceToken = response.DeviceToken!,
                    Device = response.Device ?? new Device(),
                    Office = response.Office ?? new Office(),
                    Role = response.Role ?? "shared",
                    Room = response.Room,
                    Member = response.Member,
                });
            }
        }
        catch (ApiException ex)
        {
            if (IsDisposed || _mode != Mode.Qr || token != _qrToken)
                return;
            // The office has no free computer seat: show the notice and get a
            // fresh code so pairing can be tried again.
            if (ex.ErrorCode == "computer_limit_reached")
            {
                _qrNotice = Strings.Pair_ComputerLimitReached;
                _statusLabel.Text = _qrNotice;
                _ = RequestQrAsync();
                return;
            }
            // The token is no longer known to the server: make a new QR.
            if (ex.StatusCode == 404)
                _ = RequestQrAsync();
        }
        catch { }
        finally
        {
            _pollInFlight = false;
        }
    }

    /// <summary>
    /// The code is trimmed and upper-cased before the length check. For example, " abcd-efgh "
    /// becomes "ABCD-EFGH" (9 chars) and passes, while "ABC1234" (7 chars) is rejected without a
    /// request.
    /// </summary>
    private async Task SubmitAsync()
    {
        var code = _codeBox.Text.Trim().ToUpperInvariant();
        if (code.Length < 8)
        {
            _statusLabel.ForeColor = Theme.StatusUrgent;
            _statusLabel.Text = Strings.Pair_EnterEightCharCode;
            return;
        }

        // Disabling the button for the duration of the request stops a second click or Enter from
        // sending a duplicate redeem.
        _primaryButton.Enabled = false;
        _statusLabel.ForeColor = Theme.InkSoft;
        _statusLabel.Text = Strings.Pair_Pairing;

        try
        {
            var response = await _api.PairRedeemAsync(code, DeviceInfo());
            CompleteSuccess(DefaultServer, response);
        }
        catch (ApiException ex)
        {
            _statusLabel.ForeColor = Theme.StatusUrgent;
            // Known error codes map to specific messages. Any other code is passed into the
            // generic failure text.
            _statusLabel.Text = ex.ErrorCode switch
            {
                "invalid_code" => Strings.Pair_InvalidCode,
                "expired_code" => Strings.Pair_ExpiredCode,
                "computer_limit_reached" => Strings.Pair_ComputerLimitReached,
                _ => Strings.Pair_PairingFailed(ex.ErrorCode),
            };
        }
        catch (Exception)
        {
            _statusLabel.ForeColor = Theme.StatusUrgent;
            _statusLabel.Text = Strings.Error_CouldntReachServer;
        }
        finally
        {
            _primaryButton.Enabled = true;
        }
    }

    /// <summary>
    /// Saves the device token first, then the pairing settings, with any trailing '/' removed from
    /// the base URL. It then sets Result and DialogResult.OK before closing, so a caller of
    /// ShowDialog can read Result afterwards.
    /// </summary>
    private void CompleteSuccess(string server, PairRedeemResponse result)
    {
        TokenStore.SaveToken(result.DeviceToken);
        TokenStore.SaveConfig(new PairingConfig
        {
            BaseUrl = server.TrimEnd('/'),
            Role = result.Role,
            RoomId = result.Room?.Id,
            RoomName = result.Room?.Name,
            MemberId = result.Member?.Id,
            MemberName = result.Member?.Name,
            OfficeName = result.Office.Name,
            DeviceId = result.Device.Id,
        });
        Result = result;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Also disposes the image shown in the picture box, including a prewarmed one, which this form
    /// owns once it has been shown.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _api.Dispose();
            _qrPicture.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
