using RalvoLio.Windows.Api;
using RalvoLio.Windows.Realtime;
using RalvoLio.Windows.Services;

namespace RalvoLio.Windows.UI;

/// <summary>The welcome step, the sign-in step, the station around its queues and compose card, and the settings pane.</summary>
public sealed partial class PopupForm
{
    private enum View { Welcome, SignIn, Station }

    private View _view;
    private bool _settingsOpen;
    private string? _updateText;
    private bool _checkingUpdates;

    // The sign-in code outlives rebuilds of the view; the timer counts it down and refreshes it.
    private readonly System.Windows.Forms.Timer _signInTimer = new() { Interval = 1000 };
    private string? _ticket;
    private Image? _ticketImage;
    private DateTimeOffset _ticketExpiresAt;
    private bool _requestingTicket;
    /// <summary>Set after too many refreshes: no new code until the user clicks.</summary>
    private bool _ticketBlocked;
    private string? _ticketError;
    /// <summary>
    /// MinValue means a request may go out immediately.
    /// </summary>
    private DateTime _nextTicketAttempt = DateTime.MinValue;
    private PictureBox? _signInQr;
    private Label? _signInStatus;
    /// <summary>
    /// Seconds to wait before asking again after a failed request.
    /// </summary>
    private const int TicketRetrySeconds = 8;

    private void BuildWelcome()
    {
        AddText(Strings.Setup_ThisComputer, Theme.TitleFont, Theme.Ink, 10);
        if (_showUnlinkedNotice) AddText(Strings.Setup_UnlinkedNotice, Theme.LabelFont, Theme.StatusUrgent, 10);
        AddRow(36, NewButton(Strings.Common_Pair, ShowPairForm));
    }

    private void ShowPairForm()
    {
        // As the tray does: keep the warm code unspent while the form is open, and warm again if it is cancelled.
        _qrPrewarmerProvider()?.Stop();
        // The warm snapshot goes to the pair form. The prewarmer restarts only if the form was
        // cancelled and the computer is still unpaired.
        using var form = new PairForm(_qrPrewarmerProvider()?.TakeSnapshot());
        if (form.ShowDialog(this) == DialogResult.OK && form.Result != null)
            Paired?.Invoke(form.Result);
        else if (_state.Pairing == null)
            _qrPrewarmerProvider()?.Start();
    }

    private void BuildSignIn()
    {
        // A room computer names its room, falling back to the office when no room name is known.
        var place = _state.IsRoomMode ? RoomName() ?? OfficeName() : OfficeName();
        AddText(Strings.SignIn_ToStation(place), Theme.TitleFont, Theme.Ink, 4);
        AddText(Strings.SignIn_ScanToSignIn, Theme.LabelFont, Theme.InkSoft, 8);
        var box = new Panel { Height = this.S(228), Width = ViewWidth() };
        _signInQr = new PictureBox
        {
            Size = this.Sz(220, 220), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
            Location = new Point((box.Width - this.S(220)) / 2, 0), Anchor = AnchorStyles.Top,
            Image = _ticketImage, Cursor = Cursors.Hand,
        };
        // A click acts only when there is no live code; see RetryTicketNow.
        _signInQr.Click += (_, _) => RetryTicketNow();
        box.Controls.Add(_signInQr);
        Add(box);
        _signInStatus = Add(new Label
        {
            Font = Theme.LabelFont, ForeColor = Theme.InkSoft, TextAlign = ContentAlignment.TopCenter,
            AutoSize = false, Height = this.S(40), Cursor = Cursors.Hand,
        });
        _signInStatus.Click += (_, _) => RetryTicketNow();
        if (_state.IsSharedMode) AddText(Strings.SignIn_FlexibleHint, Theme.LabelFont, Theme.InkSoft, 8);
        ShowTicketStatus();
        // Shows the current state at once and requests a code if one is needed, without waiting
        // for the timer.
        TickSignIn();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Ticking does nothing while hidden, so showing the form again resumes at once.
        TickSignIn();
    }

    /// <summary>Once a second while the sign-in step is shown: counts down, and gets a new code when needed.</summary>
    private void TickSignIn()
    {
        if (IsDisposed || _view != View.SignIn || !Visible) return;
        // With a live code, only the countdown is refreshed.
        if (_ticket != null && _ticketExpiresAt > DateTimeOffset.UtcNow) { ShowTicketStatus(); return; }
        // An expired code is cleared, so clicks can retry and the status stops counting.
        _ticket = null;
        // One request at a time. None while blocked or until the retry time has passed.
        if (_requestingTicket || _ticketBlocked || DateTime.UtcNow < _nextTicketAttempt) return;
        _ = RequestTicketAsync();
    }

    private async Task RequestTicketAsync()
    {
        var api = _apiProvider();
        // With no API client, no error is recorded; a later tick tries again.
        if (api == null) return;
        _requestingTicket = true;
        try
        {
            var response = await api.SignInRequestAsync();
            // An unreadable QR image is handled like a server error, retrying after
            // TicketRetrySeconds.
            var image = QrImage.FromDataUrl(response.QrPng) ?? throw new ApiException(502, "bad_response");
            // The view changed during the await, so the new image has no place to go.
            if (IsDisposed || _view != View.SignIn) { image.Dispose(); return; }
            // The picture box is given the new image before the old one is disposed, so it never
            // paints a disposed image.
            if (_signInQr != null) _signInQr.Image = image;
            _ticketImage?.Dispose();
            _ticketImage = image;
            _ticket = response.Ticket;
            _ticketExpiresAt = response.ExpiresAt;
            _ticketError = null;
        }
        catch (ApiException ex) when (ex.ErrorCode == "too_many_attempts")
        {
            // Stays blocked until RetryTicketNow clears it; no automatic requests until then.
            _ticketBlocked = true;
            _ticketError = Strings.Qr_TooManyRefreshes;
        }
        catch (ApiException)
        {
            _nextTicketAttempt = DateTime.UtcNow.AddSeconds(TicketRetrySeconds);
            _ticketError = Strings.Qr_CouldntGetSignInCode;
        }
        catch
        {
            // Network failures and timeouts land here.
            _nextTicketAttempt = DateTime.UtcNow.AddSeconds(TicketRetrySeconds);
            _ticketError = Strings.Qr_CouldntReachServerRetry;
        }
        finally
        {
            _requestingTicket = false;
        }
        // When started from the UI thread, this resumes there, so touching controls is allowed.
        ShowTicketStatus();
    }

    /// <summary>A click on the code or its status asks for a new code at once when there is none.</summary>
    private void RetryTicketNow()
    {
        // A live code is never replaced by a click.
        if (_ticket != null) return;
        _ticketBlocked = false;
        _nextTicketAttempt = DateTime.MinValue;
        TickSignIn();
    }

    private void ShowTicketStatus()
    {
        if (_signInStatus == null || _signInStatus.IsDisposed) return;
        var remaining = _ticketExpiresAt - DateTimeOffset.UtcNow;
        // Minutes and seconds left, e.g. "4:30".
        _signInStatus.Text = _ticketError
            ?? (_ticket != null ? Strings.Qr_CodeRefreshesIn($"{(int)remaining.TotalMinutes}:{Math.Max(0, remaining.Seconds):00}") : "");
    }

    private void DropSignInTicket()
    {
        // References to controls of the rebuilt view are dropped along with the code, and the
        // image is freed.
        _signInQr = null;
        _signInStatus = null;
        _ticket = null;
        _ticketError = null;
        _ticketBlocked = false;
        _nextTicketAttempt = DateTime.MinValue;
        _ticketImage?.Dispose();
        _ticketImage = null;
    }

    private void BuildStation()
    {
        AddText(OfficeName(), Theme.TitleFont, Theme.Ink, 4);
        var chipText = _state.IsRoomMode ? Strings.Chip_RoomComputer : _state.IsSharedMode ? Strings.Chip_Flexible : null;
        // Deferred, because the click rebuilds the view that holds this button.
        var settings = NewButton(Strings.Common_Settings, () => Later(() => { _settingsOpen = true; RebuildUi(); }), outline: true);
        var header = new List<Control>();
        if (chipText != null)
        {
            header.Add(new TagChip
            {
                Text = chipText,
                Size = new Size(TextRenderer.MeasureText(chipText, Theme.ChipFont).Width + this.S(16), this.S(20)),
            });
        }
        if (_state.IsRoomMode) header.Add(NewLabel(RoomName() ?? "", Theme.LabelFont, Theme.InkSoft));
        var headerRow = AddRow(34, header.ToArray());
        // Added after AddRow so it sits at the right edge instead of in the left-to-right flow,
        // vertically centred.
        settings.Location = new Point(headerRow.Width - settings.Width, (headerRow.Height - settings.Height) / 2);
        settings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        headerRow.Controls.Add(settings);

        if (_state.SignedInMemberId != null)
        {
            var name = _state.SignedInMember()?.Name;
            // The click is wired separately so the handler can pass the button itself to
            // SignOutAsync.
            var signOut = NewButton(Strings.Common_SignOut, () => { }, outline: true);
            signOut.Click += async (_, _) => await SignOutAsync(signOut);
            AddRow(36, NewLabel(name != null ? Strings.SignedIn_As(name) : Strings.SignedIn_Plain, Theme.LabelFont, Theme.Ink), signOut);
        }

        if (_connection != RealtimeConnectionState.Connected)
        {
            AddText(_connection == RealtimeConnectionState.Connecting ? Strings.Conn_Connecting : Strings.Conn_OfflineRetrying,
                Theme.LabelFont, Theme.StatusAcknowledged, 6);
        }
        if (_subscriptionLapsed)
        {
            AddText(Strings.Subscription_LapsedTitle, Theme.SmallBoldFont, Theme.StatusUrgent, 2);
            AddText(Strings.Subscription_LapsedBody, Theme.LabelFont, Theme.StatusUrgent, 8);
        }
        if (_state.IsSharedMode) BuildRoomChooser();

        Add(BuildQueueTabs());
        Add(BuildComposeCard());
    }

    /// <summary>Shared mode: the room this computer stands in for the signed-in member.</summary>
    private void BuildRoomChooser()
    {
        var rooms = _state.ActiveRooms();
        var current = CurrentRoomId();
        // The last room counts only if it is still among the active rooms.
        var last = rooms.FirstOrDefault(r => r.Id == _settings.LastFlexibleRoomId);
        // The taller card makes room for the last-used link at y 88.
        var card = new CardPanel { Width = ViewWidth(), Height = this.S(current == null && last != null ? 112 : 90) };
        card.Controls.Add(new Label
        {
            Text = Strings.Flexible_CurrentRoom, Font = Theme.SmallBoldFont, ForeColor = Theme.InkSoft, BackColor = Theme.Card,
            AutoSize = false, Location = this.Pt(12, 8), Size = new Size(card.Width - this.S(24), this.S(16)),
        });
        card.Controls.Add(new Label
        {
            Text = rooms.FirstOrDefault(r => r.Id == current)?.Name ?? Strings.Label_PickRoomSidebar,
            Font = Theme.HeadingFont, ForeColor = Theme.Ink, BackColor = Theme.Card,
            AutoSize = false, Location = this.Pt(12, 24), Size = new Size(card.Width - this.S(24), this.S(24)),
        });
        var combo = new ThemedComboBox { DisplayMember = nameof(Room.Name), Location = this.Pt(12, 54), Width = this.S(150) };
        foreach (var room in rooms) combo.Items.Add(room);
        // Current room first, then the last one used, then the first room; nothing is selected
        // when there are no rooms.
        combo.SelectedItem = rooms.FirstOrDefault(r => r.Id == current) ?? last ?? rooms.FirstOrDefault();
        card.Controls.Add(combo);
        var choose = NewButton(Strings.Flexible_ChooseRoom, () =>
        {
            if (combo.SelectedItem is Room room) Later(() => ConfirmRoom(room.Id));
        });
        choose.Location = new Point(combo.Right + this.S(8), this.S(52));
        card.Controls.Add(choose);
        if (current == null && last != null)
        {
            var lastUsed = new LinkLabel
            {
                Text = Strings.Flexible_LastUsed(last.Name), Font = Theme.LabelFont, LinkColor = Theme.StatusAcknowledged,
                BackColor = Theme.Card, AutoSize = true, Location = this.Pt(12, 88),
            };
            lastUsed.LinkClicked += (_, _) => Later(() => ConfirmRoom(last.Id));
            card.Controls.Add(lastUsed);
        }
        Add(card);
        Add(new Panel { Height = this.S(8) });
    }

    private void ConfirmRoom(string roomId)
    {
        // With nobody signed in, no room choice is saved.
        if (_state.SignedInMemberId is not { } member) return;
        _settings.ConfirmFlexibleRoom(member, roomId);
        WorkstationRoomChanged?.Invoke();
    }

    private async Task SignOutAsync(Control button)
    {
        var api = _apiProvider();
        if (api == null) return;
        // Disabled against a second sign-out. It is re-enabled only on failure, because success
        // rebuilds the view.
        button.Enabled = false;
        try
        {
            await api.DeviceSignOutAsync();
        }
        catch
        {
            // The view may have been rebuilt during the await, disposing the button.
            if (!button.IsDisposed) button.Enabled = true;
            MessageBox.Show(this, Strings.Error_CouldntReachServer, Strings.Common_SignOut, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The server also reports the end as sessionEnded; the sign-in step shows at once.
        _state.ClearSignedInMember();
        RebuildUi();
    }

    private void BuildSettings()
    {
        var back = NewButton(Strings.Common_Done, () => Later(() => { _settingsOpen = false; RebuildUi(); }));
        var title = NewLabel(Strings.Common_Settings, Theme.TitleFont, Theme.Ink);
        title.Width = ViewWidth() - back.Width - this.S(8);
        AddRow(36, title, back);

        AddText(Strings.Settings_SectionGeneral, Theme.SmallBoldFont, Theme.InkSoft, 2);
        AddCheck(Strings.Settings_OpenAsWindow, _settings.OpenAsWindow, on => Later(() => SetWindowMode(on)));
        AddText(Strings.Settings_WindowHint, Theme.SmallFont, Theme.InkFaint, 2);
        AddCheck(Strings.Menu_KeepOnTop, _settings.KeepOnTop, on => Later(() => SetKeepOnTop(on)));
        // Applied directly; unlike the other options it does not rebuild the view.
        AddCheck(Strings.Settings_StartWithWindows, StartupService.IsEnabled(), on => StartupService.SetEnabled(on));

        AddText(Strings.Settings_SectionUpdates, Theme.SmallBoldFont, Theme.InkSoft, 2);
        var check = NewButton(Strings.Update_CheckForUpdates, () => Later(CheckForUpdates), outline: true);
        check.Enabled = !_checkingUpdates;
        AddRow(36, check);
        if (_updateText != null) AddText(_updateText, Theme.LabelFont, Theme.Ink, 2);
        if (AnnouncedUpdateVersion is { } version)
            AddText(Strings.Update_Available(version), Theme.LabelFont, Theme.StatusAcknowledged, 2);

        AddText(Strings.Settings_SectionAbout, Theme.SmallBoldFont, Theme.InkSoft, 2);
        AddText(Strings.About_Version(UpdateService.CurrentVersion), Theme.LabelFont, Theme.Ink, 2);
        AddRow(24, LegalLinks.Pages.Select(page =>
        {
            var link = new LinkLabel { Text = page.Text(), Font = Theme.SmallFont, LinkColor = Theme.InkSoft, AutoSize = true };
            link.LinkClicked += (_, _) => LegalLinks.Open(page.Url);
            return (Control)link;
        }).ToArray());

        AddText(Strings.Settings_SectionDevice, Theme.SmallBoldFont, Theme.InkSoft, 2);
        AddText($"{Strings.Label_Office}: {OfficeName()}", Theme.LabelFont, Theme.Ink, 2);
        var role = _state.IsRoomMode ? $"{Strings.Label_RoomComputer}: {RoomName()}"
            : _state.IsSharedMode ? Strings.Label_FlexibleWorkstation
            : $"{Strings.Label_Member}: {_state.Pairing?.MemberName}";
        AddText(role, Theme.LabelFont, Theme.Ink, 6);
        // Unpair is offered where the tray offers it: a personal computer, or while someone is signed in.
        var actions = new List<Control>();
        if (_state.ShowTrayUnpair) actions.Add(NewButton(Strings.Settings_UnpairDevice, () => UnpairRequested?.Invoke(), outline: true));
        actions.Add(NewButton(Strings.Quit_RalvoLio, () => QuitRequested?.Invoke(), outline: true));
        AddRow(36, actions.ToArray());
    }

    private async void CheckForUpdates()
    {
        // Ignores clicks while a check is already running.
        if (CheckForUpdatesHandler == null || _checkingUpdates) return;
        _checkingUpdates = true;
        _updateText = Strings.Update_Checking;
        // This rebuild shows "checking" with the button disabled.
        RebuildUi();
        // The flag is cleared even when the handler throws.
        try { _updateText = await CheckForUpdatesHandler(); }
        finally { _checkingUpdates = false; }
        RebuildUi();
    }

    private string OfficeName() =>
        string.IsNullOrEmpty(_state.Office.Name) ? _state.Pairing?.OfficeName ?? "" : _state.Office.Name;

    /// <summary>A room computer's room as the server now names it, else as saved at pairing.</summary>
    private string? RoomName() => _state.RoomById(_state.Pairing?.RoomId ?? "")?.Name ?? _state.Pairing?.RoomName;

    /// <summary>Runs after the current event, so a click may rebuild the view that holds its control.</summary>
    private void Later(Action action) => BeginInvoke(action);

    /// <summary>The width a docked row gets, leaving room for the scrollbar.</summary>
    private int ViewWidth() => ClientSize.Width - _content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;

    /// <summary>A wrapped text line with a gap below it.</summary>
    private Label AddText(string text, Font font, Color color, int gapBelow)
    {
        // Empty text is measured as a space, so it still takes one line of height.
        var height = TextRenderer.MeasureText(text.Length == 0 ? " " : text, font, new Size(ViewWidth(), int.MaxValue),
            TextFormatFlags.WordBreak).Height;
        return Add(new Label { Text = text, Font = font, ForeColor = color, AutoSize = false, Height = height + this.S(gapBelow) });
    }

    private void AddCheck(string text, bool isChecked, Action<bool> changed)
    {
        var box = Add(new CheckBox { Text = text, Checked = isChecked, ForeColor = Theme.Ink, Height = this.S(26) });
        box.CheckedChanged += (_, _) => changed(box.Checked);
    }

    /// <summary>A row of controls side by side, vertically centred.</summary>
    private Panel AddRow(int height, params Control[] parts)
    {
        var row = new Panel { Height = this.S(height), Width = ViewWidth() };
        var x = 0;
        foreach (var part in parts)
        {
            // Parts go left to right with 8-pixel gaps, each centred vertically; nothing wraps.
            part.Location = new Point(x, (row.Height - part.Height) / 2);
            row.Controls.Add(part);
            x += part.Width + this.S(8);
        }
        return Add(row);
    }

    private Label NewLabel(string text, Font font, Color color) => new()
    {
        Text = text, Font = font, ForeColor = color, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
        Size = new Size(TextRenderer.MeasureText(text, font).Width + this.S(4), this.S(24)),
    };

    private RoundedButton NewButton(string text, Action onClick, bool outline = false)
    {
        var button = new RoundedButton
        {
            Text = text, Outline = outline, CornerRadius = 11,
            Size = new Size(TextRenderer.MeasureText(text, Theme.BodyFont).Width + this.S(28), this.S(30)),
        };
        if (outline) button.FillColor = Theme.InkSoft;
        button.Click += (_, _) => onClick();
        return button;
    }
}
