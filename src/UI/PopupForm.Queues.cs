using RalvoLio.Windows.Api;

namespace RalvoLio.Windows.UI;

public sealed partial class PopupForm
{
    /// <summary>How tall the queue list grows before it scrolls (unscaled units).</summary>
    private const int QueueListMaxHeight = 300;
    private bool _queueSentTab;
    /// <summary>The queue list's scroll offset, kept across RebuildUi; reset when the tab changes.</summary>
    private int _queueScroll;
    /// <summary>Why the last row action failed; shown above the list until the next action.</summary>
    private string? _queueError;

    /// <summary>The Received and Sent tabs of the station.</summary>
    private Control BuildQueueTabs()
    {
        var received = new QueuePanel { Dock = DockStyle.Top, EmptyText = Strings.Queue_NoOneWaitingNice };
        var sent = new QueuePanel
        {
            Dock = DockStyle.Top, EmptyText = Strings.Sent_Empty, EmptySubtitle = Strings.Sent_EmptyHint, EmptyIsSent = true,
        };
        received.SetRows(ReceivedSignals().Select(s => QueueRow(s, sent: false)).ToList());
        sent.SetRows(_state.SentQueue(_state.IsSharedMode ? CurrentRoomId() : null).Select(s => QueueRow(s, sent: true)).ToList());
        received.AcknowledgeClicked += id => PatchQueueSignal(id, "acknowledge");
        received.DoneClicked += id => PatchQueueSignal(id, "done");
        sent.CancelClicked += id => PatchQueueSignal(id, "cancel");
        sent.DoneClicked += id => PatchQueueSignal(id, "done");

        var list = new VerticalScrollPanel { Dock = DockStyle.Top, BackColor = Theme.Background };
        list.Controls.Add(sent);
        list.Controls.Add(received);
        // Scrolled by bar or wheel: the position is kept for the next rebuild.
        list.Scroll += (_, _) => _queueScroll = -list.AutoScrollPosition.Y;
        list.MouseWheel += (_, _) => _queueScroll = -list.AutoScrollPosition.Y;

        var header = new Panel { Dock = DockStyle.Top, Height = this.S(44), BackColor = Theme.Background };
        var receivedTab = new RoundedButton { Text = Strings.Tab_Received, Bounds = this.R(0, 6, 112, 32) };
        var sentTab = new RoundedButton { Text = Strings.Tab_Sent, Bounds = this.R(120, 6, 112, 32) };
        header.Controls.Add(receivedTab);
        header.Controls.Add(sentTab);

        var view = new Panel { BackColor = Theme.Background };
        // Docked Top in reverse: the last added sits on top.
        view.Controls.Add(list);
        // Room for two lines: the label wraps a longer message.
        if (_queueError != null)
            view.Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = this.S(36), Text = _queueError,
                ForeColor = Theme.StatusUrgent, Font = Theme.LabelFont, TextAlign = ContentAlignment.MiddleLeft,
            });
        view.Controls.Add(header);

        void ShowTab()
        {
            received.Visible = !_queueSentTab;
            sent.Visible = _queueSentTab;
            StyleTab(receivedTab, !_queueSentTab);
            StyleTab(sentTab, _queueSentTab);
            list.Height = Math.Min((_queueSentTab ? sent : received).Height, this.S(QueueListMaxHeight));
            view.Height = view.Controls.Cast<Control>().Sum(c => c.Height);
        }
        void SelectTab(bool sentTab)
        {
            if (_queueSentTab == sentTab) return;
            _queueSentTab = sentTab;
            _queueScroll = 0;
            ShowTab();
        }
        receivedTab.Click += (_, _) => SelectTab(false);
        sentTab.Click += (_, _) => SelectTab(true);
        ShowTab();

        // The list only takes a scroll position once it is laid out in the window.
        var restore = _queueScroll;
        void RestoreScroll(object? sender, EventArgs e)
        {
            list.HandleCreated -= RestoreScroll;
            list.BeginInvoke(new Action(() =>
            {
                if (list.IsDisposed) return;
                list.AutoScrollPosition = new Point(0, restore);
                _queueScroll = -list.AutoScrollPosition.Y;
            }));
        }
        list.HandleCreated += RestoreScroll;

        // The elapsed times on the cards count up each second.
        var ticker = new System.Windows.Forms.Timer { Interval = 1000 };
        ticker.Tick += (_, _) => { received.Invalidate(); sent.Invalidate(); };
        ticker.Start();
        view.Disposed += (_, _) => ticker.Dispose();
        return view;
    }

    private static void StyleTab(RoundedButton tab, bool selected)
    {
        tab.Outline = !selected;
        tab.FillColor = selected ? Theme.BrandYellow : Theme.CardBorder;
        tab.OutlineTextColor = Theme.InkSoft;
        tab.Invalidate();
    }

    /// <summary>
    /// The member's own queue (in shared mode only the confirmed room's, and nothing until one is
    /// confirmed); with no member, the whole queue. Matches the tray badge's count.
    /// </summary>
    private List<Signal> ReceivedSignals()
    {
        if (_state.IsSharedMode)
            return _state.SignedInMemberId is { } signedIn && CurrentRoomId() is { } room
                ? _state.PersonalQueue(signedIn, room)
                : [];
        return _state.EffectiveMemberId is { } memberId ? _state.PersonalQueue(memberId) : _state.OrderedQueue();
    }

    private QueueRowData QueueRow(Signal signal, bool sent)
    {
        var type = _state.TypeById(signal.TypeId);
        return new QueueRowData
        {
            Signal = signal,
            RoomName = _state.RoomById(signal.RoomId)?.Name ?? Strings.Fallback_Room,
            TypeLabel = Strings.SignalTypeLabel(type, _state.Office.Vertical),
            TypeColor = QueueTypeColor(type),
            Position = _state.QueuePosition(signal.Id),
            // Received: who asked. Sent: who is coming, else who it went to.
            ContextText = sent ? SentContext(signal) : _state.MemberById(signal.RequesterId)?.Name,
            ShowActions = true,
            SentActions = sent,
        };
    }

    private string? SentContext(Signal signal) =>
        _state.MemberById(signal.AcknowledgedBy)?.Name ?? signal.RecipientIds.Count switch
        {
            0 => Strings.Signal_AnyProvider,
            1 => _state.MemberById(signal.RecipientIds[0])?.Name,
            var n => Strings.Signal_NDoctors(n),
        };

    private static Color QueueTypeColor(SignalType? type)
    {
        try
        {
            if (type is { Color.Length: > 0 }) return ColorTranslator.FromHtml(type.Color);
        }
        catch (Exception)
        {
            // Not a colour the parser knows: the brand colour stands in.
        }
        return Theme.BrandYellow;
    }

    /// <summary>
    /// Sends a row's action. The queue changes when the server pushes the update, so the tray's
    /// toasts see the transition too; only a failure is shown here.
    /// </summary>
    private async void PatchQueueSignal(string signalId, string action)
    {
        var api = _apiProvider();
        if (api == null) return;
        _queueError = null;
        try
        {
            await api.PatchSignalAsync(signalId, action);
        }
        catch (ApiException e)
        {
            _queueError = e.StatusCode == 409 && e.ErrorCode == "already_cleared"
                ? Strings.Error_AlreadyCleared
                : Strings.Error_CouldntUpdate(e.ErrorCode);
        }
        catch (Exception)
        {
            _queueError = Strings.Error_CouldntReachServer;
        }
        if (_queueError != null) RebuildUi();
    }
}
