using RalvoLio.Windows.Api;

namespace RalvoLio.Windows.Services;

/// <summary>Cached snapshot from the server, shared by every surface.</summary>
public sealed class AppState
{
    private readonly object _gate = new();
    // Stable per AppState instance, paired with the crash-safety registry's
    // name-keyed batch API (ReplaceUserTexts/RetainUserTextsForSession/
    // RetireUserTextsForProcess).
    private readonly string _crashQueueSource = $"windows.queue.{Guid.NewGuid():N}";

    public Office Office { get; private set; } = new();
    public List<Member> Members { get; private set; } = [];
    public List<Room> Rooms { get; private set; } = [];
    public List<SignalType> SignalTypes { get; private set; } = [];
    public List<Signal> Signals { get; private set; } = [];
    public Device Device { get; private set; } = new();

    // Set while reading *or writing* the crash-report queue under _gate, so the
    // two updates below stay adjacent instead of interleaving with the other
    // thread's read+write (the same race that required one contiguous block).
    private PairingConfig? _pairing;
    /// <summary>Changes live with SettingsStore. The crash queue is reset for the
    /// next launch when this transitions from paired to unpaired.</summary>
    public PairingConfig? Pairing
    {
        get { lock (_gate) { return _pairing; } }
        set
        {
            List<string> previousQueueNotes;
            List<string> currentQueueNotes;
            lock (_gate)
            {
                previousQueueNotes = CrashQueueNotesLocked();
                _pairing = value;
                currentQueueNotes = CrashQueueNotesLocked();
            }

            PublishNoteRemoval(previousQueueNotes, currentQueueNotes);
            // Entries are retired only when pairing is cleared, not when it changes to another
            // pairing.
            if (value is null) CrashScrub.RetireUserTextsForProcess(_crashQueueSource);
        }
    }
    public bool IsRoomMode => Pairing?.Role == "room";
    public bool IsMemberMode => Pairing?.Role == "member";
    public bool IsSharedMode => Pairing?.Role == "shared";
    public bool ShowTrayPair => Pairing is null;
    /// <summary>
    /// Unpair is offered only when paired, and only to a member pairing or a window with someone
    /// signed in.
    /// </summary>
    public bool ShowTrayUnpair => Pairing is { } && (IsMemberMode || SignedInMemberId is not null);
    public string? SignedInMemberId { get { lock (_gate) { return Device.SignedInMemberId; } } }
    public string? EffectiveMemberId { get { lock (_gate) { return Device.MemberId ?? Device.SignedInMemberId; } } }
    public DesktopToastPreferences EffectiveDesktopToastPreferences()
    {
        lock (_gate)
        {
            var memberId = Device.MemberId ?? Device.SignedInMemberId;
            var member = Members.FirstOrDefault(m => m.Id == memberId);
            // With no resolvable member, alerts are off rather than falling back to office
            // defaults.
            if (member is null) return DesktopToastPreferences.Disabled;
            var alerts = member.Alerts;
            // A blank or whitespace-only sound setting is reported as "default".
            var configuredSound = string.IsNullOrWhiteSpace(alerts.Sound) ? "default" : alerts.Sound;
            return new DesktopToastPreferences(alerts.Enabled, configuredSound);
        }
    }

    public bool NeedsSignIn
    {
        get
        {
            lock (_gate)
            {
                if (Device.SignedInMemberId is not null) return false;
                // Shared mode always needs a sign-in. Room mode needs one only when the office
                // setting requires a signed-in sender.
                if (IsSharedMode) return true;
                return IsRoomMode && Office.Settings.RequireSignedInSender;
            }
        }
    }

    public Member? SignedInMember() => MemberById(SignedInMemberId);

    public event Action? Changed;

    /// <summary>Reads and updates hold the pair-local gate. Raise Changed only after the lock is released.</summary>
    public void ApplySnapshot(StateResponse snapshot)
    {
        List<string> previousQueueNotes;
        List<string> currentQueueNotes;
        var officeChanged = false;
        lock (_gate)
        {
            previousQueueNotes = CrashQueueNotesLocked();
            // An empty cached Office.Id means no office has been loaded yet, so the first snapshot
            // never counts as an office change.
            officeChanged = !string.IsNullOrEmpty(Office.Id) && snapshot.Office.Id != Office.Id;
            // Taken from the incoming signals before the swap, without the pairing or shared-mode
            // filter, so the union registered here covers the snapshot's notes as well as the old
            // ones.
            currentQueueNotes = ActiveNotes(snapshot.Signals);
            CrashScrub.ReplaceUserTexts(_crashQueueSource,
                previousQueueNotes.Concat(currentQueueNotes));
            CrashScrub.RetainUserTextsForSession(_crashQueueSource,
                previousQueueNotes.Concat(currentQueueNotes));
            Office = snapshot.Office;
            Members = snapshot.Members;
            Rooms = snapshot.Rooms;
            SignalTypes = snapshot.SignalTypes;
            Signals = snapshot.Signals;
            Device = snapshot.Device;
            // Recomputed after the swap so the pairing and shared-sign-in rules apply to what is
            // kept once Changed has run.
            currentQueueNotes = CrashQueueNotesLocked();
        }

        // Raised outside the lock so handlers can call back into this class without blocking on
        // _gate.
        try { Changed?.Invoke(); }
        finally
        {
            // SubmitCrashReport binds to this exact serialized report string; a
            // change between the copy above and the crash advances the old
            // source and prevents sending a stale note.
            if (officeChanged)
                CrashScrub.ReplaceSessionUserTexts(_crashQueueSource, currentQueueNotes);
            else
                CrashScrub.ReplaceUserTexts(_crashQueueSource, currentQueueNotes);
        }
    }

    public void UpsertSignal(Signal signal)
    {
        List<string> previousQueueNotes;
        List<string> currentQueueNotes;
        lock (_gate)
        {
            previousQueueNotes = CrashQueueNotesLocked();
            // Builds a new list and swaps the reference, so a list handed out earlier through
            // Signals is not changed under its reader.
            var list = Signals.ToList();
            var idx = list.FindIndex(s => s.Id == signal.Id);
            if (signal.IsActive)
            {
                if (idx >= 0) list[idx] = signal; else list.Add(signal);
            }
            else if (idx >= 0) list.RemoveAt(idx);
            // Repeats the rule in CrashQueueNotesLocked, but against the new list, because Signals
            // is not swapped until after the scrub calls below.
            currentQueueNotes = _pairing is null
                || (_pairing.Role == "shared" && Device.SignedInMemberId is null)
                    ? []
                    : ActiveNotes(list);
            CrashScrub.ReplaceUserTexts(_crashQueueSource,
                previousQueueNotes.Concat(currentQueueNotes));
            CrashScrub.RetainUserTextsForSession(_crashQueueSource,
                previousQueueNotes.Concat(currentQueueNotes));
            Signals = list;
        }

        try { Changed?.Invoke(); }
        finally { CrashScrub.ReplaceUserTexts(_crashQueueSource, currentQueueNotes); }
    }

    public void UpsertMember(Member member)
    {
        lock (_gate)
        {
            var idx = Members.FindIndex(m => m.Id == member.Id);
            // Replaces by Id or appends. Notes come only from signals, so the crash queue is not
            // touched here.
            if (idx >= 0) Members[idx] = member; else Members.Add(member);
        }
        Changed?.Invoke();
    }

    /// <returns>True when the new snapshot's office differs from the cached one
    /// — the callers' cue to have the post-swap department labels actually
    /// rendered on every surface before anyone sees them (window hide + tray
    /// pulse, overlay border flash, communicator dept pills).</returns>
    public bool SetOffice(Office office)
    {
        List<string> previousQueueNotes;
        List<string> currentQueueNotes;
        bool officeChanged;
        lock (_gate)
        {
            previousQueueNotes = CrashQueueNotesLocked();
            // The first office set after start or unpair, when Office.Id is still empty, keeps the
            // cached lists.
            officeChanged = !string.IsNullOrEmpty(Office.Id) && office.Id != Office.Id;
            // An office can split or merge while this pairing remains active
            // (move-lab reconciliation or recovery while offline). Do not keep
            // members, rooms, types, queues, or device preferences from the old
            // office in memory when the new office's first snapshot is rejected.
            if (officeChanged)
            {
                Members = [];
                Rooms = [];
                SignalTypes = [];
                Signals = [];
                Device = new Device();
            }
            Office = office;
            currentQueueNotes = CrashQueueNotesLocked();
        }
        PublishNoteRemoval(previousQueueNotes, currentQueueNotes);
        if (officeChanged)
            CrashScrub.ReplaceSessionUserTexts(_crashQueueSource, currentQueueNotes);
        return officeChanged;
    }

    public void SetRooms(List<Room> rooms)
    {
        lock (_gate) Rooms = rooms;
        Changed?.Invoke();
    }

    public void SetTypes(List<SignalType> types)
    {
        lock (_gate) SignalTypes = types;
        Changed?.Invoke();
    }

    public void SetDevice(Device device)
    {
        List<string> previousQueueNotes;
        List<string> currentQueueNotes;
        var signedOut = false;
        lock (_gate)
        {
            previousQueueNotes = CrashQueueNotesLocked();
            // True only on a signed-in to signed-out transition. Replacing one member with another
            // does not retire the process entries.
            signedOut = Device.SignedInMemberId is not null
                && device.SignedInMemberId is null;
            Device = device;
            currentQueueNotes = CrashQueueNotesLocked();
        }
        PublishNoteRemoval(previousQueueNotes, currentQueueNotes);
        // All the flows that sign you back out (Idle, Unpair, ForgetThisRoom,
        // MakeMeTheRoom's stand-down) go through this same call; retire the
        // member's old report, not just name-keyed Last-wins replacement.
        if (signedOut)
            CrashScrub.RetireUserTextsForProcess(_crashQueueSource);
    }

    /// <summary>Local-only sign-out — jumping this window to a different role no
    /// longer wipes the server-side assignment (that's SetDevice for intentional
    /// sign-outs).</summary>
    public void ClearSignedInMember()
    {
        List<string> previousQueueNotes;
        List<string> currentQueueNotes;
        lock (_gate)
        {
            previousQueueNotes = CrashQueueNotesLocked();
            // Changes the cached Device in place rather than replacing it, and nothing is sent to
            // the server.
            Device.SignedInMemberId = null;
            currentQueueNotes = CrashQueueNotesLocked();
        }
        PublishNoteRemoval(previousQueueNotes, currentQueueNotes);
        CrashScrub.RetireUserTextsForProcess(_crashQueueSource);
    }

    public void ResetForUnpair()
    {
        List<string> previousQueueNotes;
        lock (_gate)
        {
            previousQueueNotes = CrashQueueNotesLocked();
            Office = new Office();
            Members = [];
            Rooms = [];
            SignalTypes = [];
            Signals = [];
            Device = new Device();
            _pairing = null;
        }

        // After unpair no notes remain, so the narrowing step registers none.
        PublishNoteRemoval(previousQueueNotes, []);
        // Opening another (or a later) connection for this process must not
        // inherit the stale-session bank from the one just ended or reset.
        CrashScrub.RetireUserTextsForProcess(_crashQueueSource);
    }

    private static List<string> ActiveNotes(IEnumerable<Signal> signals) =>
        signals.Where(signal => signal.IsActive).Select(signal => signal.Note).ToList();

    private List<string> CrashQueueNotesLocked()
    {
        if (_pairing is null) return [];
        // A shared link never knows which member's report is about to be sent
        // until after the crash (the person may even change mid-session via
        // "Not you?"), so withdraw every name-keyed entry of this paired queue
        // here — otherwise the most recent member's snapshot could send another
        // member's note attributed to themselves. Missing sign-in still falls
        // back to the whole session bank.
        if (_pairing.Role == "shared" && Device.SignedInMemberId is null) return [];
        return ActiveNotes(Signals);
    }

    /// <summary>
    /// Registers the union of old and new notes before Changed runs, so a note leaving the queue
    /// stays covered while handlers redraw. The finally then narrows the registration to the new
    /// notes, even if a handler throws.
    /// </summary>
    private void PublishNoteRemoval(List<string> oldNotes, List<string> newNotes)
    {
        CrashScrub.ReplaceUserTexts(_crashQueueSource, oldNotes.Concat(newNotes));
        CrashScrub.RetainUserTextsForSession(_crashQueueSource, oldNotes.Concat(newNotes));
        try { Changed?.Invoke(); }
        finally { CrashScrub.ReplaceUserTexts(_crashQueueSource, newNotes); }
    }

    public List<Signal> OrderedQueue()
    {
        lock (_gate)
        {
            // Type Ids must be unique, or ToDictionary throws inside the lock.
            var typePriority = SignalTypes.ToDictionary(t => t.Id, t => t.Priority);
            return Signals
                .Where(s => s.IsActive)
                .OrderByDescending(s => typePriority.GetValueOrDefault(s.TypeId))
                .ThenBy(s => s.CreatedAtUtc)
                .ToList();
        }
    }

    public int? QueuePosition(string signalId)
    {
        var idx = OrderedQueue().FindIndex(s => s.Id == signalId);
        // Position is 1-based: index 0 gives 1. An Id not in the active queue gives null.
        return idx < 0 ? null : idx + 1;
    }

    public Signal? ActiveSignalForOwnRoom()
    {
        // Pairing takes its own lock, so it is read before entering _gate.
        var roomId = Pairing?.RoomId;
        if (roomId is null) return null;
        lock (_gate) return Signals.FirstOrDefault(s => s.IsActive && s.RoomId == roomId);
    }

    public Room? RoomById(string id) { lock (_gate) return Rooms.FirstOrDefault(r => r.Id == id); }
    public Member? MemberById(string? id) { lock (_gate) return Members.FirstOrDefault(m => m.Id == id); }
    public SignalType? TypeById(string id) { lock (_gate) return SignalTypes.FirstOrDefault(t => t.Id == id); }

    public List<Member> PickableRecipients()
    {
        var meId = EffectiveMemberId;
        // The current member is left out, so nobody can pick themselves.
        lock (_gate) return Members.Where(m => m.Active && m.Id != meId).ToList();
    }

    public List<OfficeDepartment> Departments() { lock (_gate) return Office?.Departments ?? []; }

    /// <summary>The office's (possibly product-custom) noun for a department —
    /// falls back to the raw key before the first snapshot.</summary>
    public string DepartmentLabel(string key, bool plural = false)
    {
        lock (_gate)
        {
            var dept = Office?.Departments?.FirstOrDefault(x => x.Key == key);
            // Before the first snapshot, or for an unknown key, the raw key is returned. Plural
            // falls back to Label when LabelPlural is empty.
            if (dept is null) return key;
            return plural
                ? (string.IsNullOrEmpty(dept.LabelPlural) ? dept.Label : dept.LabelPlural)
                : dept.Label;
        }
    }

    public List<Room> ActiveRooms()
    {
        lock (_gate) return Rooms.Where(r => r.Active).ToList();
    }

    public List<SignalType> ActiveTypes()
    {
        lock (_gate)
            return SignalTypes
                .Where(t => t.Active)
                .OrderBy(t => t.SortOrder).ThenBy(t => t.Key, StringComparer.Ordinal)
                .ToList();
    }

    public Member? Me()
    {
        if (!IsMemberMode) return null;
        return MemberById(Pairing?.MemberId);
    }

    public List<Signal> PersonalQueue(string memberId, string? roomId = null)
    {
        var member = MemberById(memberId);
        // An unknown member is treated as on shift and not in a provider department.
        var onShift = member?.OnShift ?? true;
        var isProviderDept = member?.IsProviderDept ?? false;
        return OrderedQueue()
            .Where(s => s.InPersonalQueue(memberId, onShift, isProviderDept) && (roomId is null || s.RoomId == roomId))
            .ToList();
    }

    public int QueueDepth(string memberId) => PersonalQueue(memberId).Count;

    public int TrayBadgeCount(string? confirmedFlexibleRoomId)
    {
        if (IsSharedMode)
        {
            // A lingering `confirmedFlexibleRoomId` from a different sign-in
            // (the same window briefly signed in as someone else) is ignored
            // once the person has changed — the overlay treats a change as
            // "Not you?" and resets the room to unconfirmed.
            if (SignedInMemberId is { } m && confirmedFlexibleRoomId is { })
                return PersonalQueue(m, confirmedFlexibleRoomId).Count;
            // Shared mode shows no badge until both a sign-in and a confirmed room exist.
            return 0;
        }
        var memberId = EffectiveMemberId;
        // With no member id, the badge counts the whole active queue.
        return memberId is { } ? PersonalQueue(memberId).Count : OrderedQueue().Count;
    }

    public List<Signal> SentQueue(string? roomFilterId = null)
    {
        var meId = EffectiveMemberId;
        var roomId = Pairing?.RoomId;
        // A signal counts as sent if this member requested it or it belongs to this device's room.
        // The optional filter then narrows to one room.
        return OrderedQueue()
            .Where(s => (meId is { } id && s.RequesterId == id) || (roomId is { } && s.RoomId == roomId))
            .Where(s => roomFilterId is null || s.RoomId == roomFilterId)
            .ToList();
    }
}

public readonly record struct DesktopToastPreferences(bool Enabled, string Sound)
{
    // Sound and context cannot be disabled now that every transaction uses
    // the same alert model across Android, Windows, and macOS.
    public bool ShowNote => true;

    /// <summary>
    /// The sound is "default" so callers that read Sound while disabled still get a usable value.
    /// </summary>
    public static DesktopToastPreferences Disabled { get; } = new(false, "default");
}
