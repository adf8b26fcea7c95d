using System.Net.Http;
using RalvoLio.Windows.Api;

namespace RalvoLio.Windows.UI;

public sealed partial class PopupForm
{
    // The choice outlives RebuildUi, which disposes and rebuilds the whole view on every change.
    private string? _composeTypeId;
    /// <summary>On a member's own computer, the room the signal is for.</summary>
    private string? _composeRoomId;
    private readonly HashSet<string> _composeRecipients = [];
    private string _composeNote = "";
    private string? _composeError;
    private bool _composeSending;

    /// <summary>The compose card: signal type, recipients, note and send.</summary>
    private Control BuildComposeCard()
    {
        var card = new CardPanel { Padding = this.Pad(14, 12, 14, 12) };
        var rows = new List<Control>
        {
            new Label { Text = Strings.Compose_Title, Font = Theme.HeadingFont, ForeColor = Theme.Ink, Height = this.S(28) },
        };

        // A member's own computer stands in no room of its own: the signal's room is picked here.
        if (_state.IsMemberMode)
        {
            var rooms = _state.ActiveRooms();
            rows.Add(new Label { Text = Strings.Label_PickRoomSidebar, Font = Theme.SmallBoldFont, ForeColor = Theme.InkSoft, Height = this.S(22) });
            var roomBox = new ThemedComboBox();
            foreach (var room in rooms) roomBox.Items.Add(room.Name);
            roomBox.SelectedIndex = rooms.FindIndex(r => r.Id == _composeRoomId);
            roomBox.SelectedIndexChanged += (_, _) =>
            {
                _composeRoomId = roomBox.SelectedIndex >= 0 ? rooms[roomBox.SelectedIndex].Id : null;
                // The notice before sending goes once a room is picked.
                Later(RebuildUi);
            };
            rows.Add(roomBox);
        }

        // Signal type.
        var types = _state.ActiveTypes();
        if (!types.Any(t => t.Id == _composeTypeId)) _composeTypeId = types.FirstOrDefault()?.Id;
        var typeBox = new ThemedComboBox();
        foreach (var type in types) typeBox.Items.Add(Strings.SignalTypeLabel(type, _state.Office.Vertical));
        typeBox.SelectedIndex = types.FindIndex(t => t.Id == _composeTypeId);
        typeBox.SelectedIndexChanged += (_, _) =>
            _composeTypeId = typeBox.SelectedIndex >= 0 ? types[typeBox.SelectedIndex].Id : null;
        rows.Add(typeBox);

        // Recipients, grouped under their departments in the office's order.
        rows.Add(new Label { Text = Strings.Who_Label, Font = Theme.SmallBoldFont, ForeColor = Theme.InkSoft, Height = this.S(26), TextAlign = ContentAlignment.BottomLeft });
        rows.Add(new Label { Text = Strings.Who_Hint, Font = Theme.SmallFont, ForeColor = Theme.InkFaint, Height = this.S(18) });
        var departments = _state.Departments();
        var list = new GroupedCheckList();
        var rowMembers = new List<string?>();
        var pickable = new HashSet<string>();
        foreach (var group in _state.PickableRecipients()
            .GroupBy(m => m.Department)
            .OrderBy(g => departments.FindIndex(d => d.Key == g.Key) is var i && i >= 0 ? i : int.MaxValue))
        {
            var colour = departments.FirstOrDefault(d => d.Key == group.Key)?.Color;
            var accent = string.IsNullOrEmpty(colour) ? Theme.InkFaint : ColorTranslator.FromHtml(colour);
            list.AddHeader(Strings.DepartmentLabel(_state, group.Key, plural: true), accent);
            rowMembers.Add(null);
            foreach (var member in group)
            {
                var depth = _state.QueueDepth(member.Id);
                var load = depth == 0 ? Strings.Member_Free : Strings.Member_InQueue(depth);
                list.AddRow($"{member.Name} · {load}", accent, !member.OnShift, _composeRecipients.Contains(member.Id));
                rowMembers.Add(member.Id);
                if (member.OnShift) pickable.Add(member.Id);
            }
        }
        // Someone who left, went off shift or became this station's member can no longer be picked.
        _composeRecipients.IntersectWith(pickable);
        list.Height = Math.Min(list.ItemHeight * Math.Max(list.Items.Count, 1), this.S(190)) + this.S(4);
        var hint = new Label { Text = ComposeHint(), Font = Theme.SmallFont, ForeColor = Theme.InkSoft, Height = this.S(36), Padding = this.Pad(0, 4, 0, 0) };
        list.ItemCheck += (_, e) =>
        {
            // GroupedCheckList's own handler has already forced header and dimmed rows unchecked.
            if (rowMembers[e.Index] is not { } id) return;
            if (e.NewValue == CheckState.Checked) _composeRecipients.Add(id); else _composeRecipients.Remove(id);
            hint.Text = ComposeHint();
        };
        rows.Add(list);
        rows.Add(hint);

        // Note.
        var note = new RoundedTextField { PlaceholderText = Strings.Note_Placeholder, Text = _composeNote, Height = this.S(54) };
        note.TextChanged += (_, _) => _composeNote = note.Text;
        rows.Add(note);
        rows.Add(new Label { Text = Strings.Note_HipaaHintLong, Font = Theme.SmallFont, ForeColor = Theme.InkFaint, Height = this.S(34), Padding = this.Pad(0, 4, 0, 0) });

        // What stands in the way of sending, then send. A room confirmed since answers "pick a room first".
        var roomId = CurrentRoomId();
        if (roomId is not null && _composeError == Strings.Error_PickRoomFirst) _composeError = null;
        var notice = _composeError ?? ((_state.IsSharedMode || _state.IsMemberMode) && roomId is null ? Strings.Flexible_ChooseBeforeSending : null);
        if (notice is not null)
            rows.Add(new Label
            {
                Text = notice,
                Font = Theme.SmallFont,
                ForeColor = _composeError is null ? Theme.InkSoft : Theme.StatusUrgent,
                Height = this.S(36),
                Padding = this.Pad(0, 4, 0, 0),
            });
        var send = new RoundedButton { Text = Strings.Compose_SendSignal, Height = this.S(36), Enabled = !_composeSending && _composeTypeId is not null };
        // Posted, as the send rebuilds the view and so disposes this button.
        send.Click += (_, _) => BeginInvoke(new Action(SendComposedSignal));
        rows.Add(send);

        // Docked rows stack from the last one added upward, so they go in reversed.
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            rows[i].Dock = DockStyle.Top;
            card.Controls.Add(rows[i]);
        }
        card.Height = rows.Sum(r => r.Height) + card.Padding.Vertical;
        return card;
    }

    /// <summary>Who the signal goes to, as the current choice stands.</summary>
    private string ComposeHint()
    {
        var names = _composeRecipients.Select(id => _state.MemberById(id)?.Name).OfType<string>().ToList();
        return names.Count switch
        {
            0 => Strings.Signal_AnyProvider + " · " + Strings.Hint_GoesToNextAvailable(Strings.DepartmentLabel(_state, "provider")),
            1 => names[0],
            _ => Strings.Signal_NDoctors(names.Count) + " · " + Strings.Hint_CombinedCall(string.Join(", ", names)),
        };
    }

    private async void SendComposedSignal()
    {
        var typeId = _composeTypeId;
        if (_composeSending || typeId is null) return;
        var roomId = CurrentRoomId();
        if (roomId is null)
        {
            _composeError = Strings.Error_PickRoomFirst;
            RebuildUi();
            return;
        }
        _composeSending = true;
        _composeError = null;
        RebuildUi();
        try
        {
            var signal = await _apiProvider()!.CreateSignalAsync(roomId, typeId, _composeRecipients.ToList(),
                string.IsNullOrWhiteSpace(_composeNote) ? null : _composeNote);
            _composeNote = "";
            // Shown in Sent at once; the hub's signalCreated brings the same signal again.
            _state.UpsertSignal(signal);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            _composeError = SendErrorText(ex);
        }
        finally
        {
            _composeSending = false;
        }
        RebuildUi();
    }

    /// <summary>The text for a refused or failed send.</summary>
    internal static string SendErrorText(Exception ex) => ex switch
    {
        ApiException { StatusCode: 409, ErrorCode: "duplicate_active" } => Strings.Error_DuplicateActive,
        ApiException { StatusCode: 403, ErrorCode: "sign_in_required" } => Strings.Error_SignInRequired,
        ApiException { StatusCode: 422, ErrorCode: "department_empty" } => Strings.Error_DepartmentEmpty,
        ApiException { StatusCode: 403, ErrorCode: "type_not_allowed" } => Strings.Error_TypeNotAllowed,
        ApiException api => Strings.Error_CouldntSend(api.ErrorCode),
        _ => Strings.Error_CouldntReachServer,
    };
}
