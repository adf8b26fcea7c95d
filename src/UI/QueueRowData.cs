using RalvoLio.Windows.Api;

namespace RalvoLio.Windows.UI;

/// <summary>One card of a <see cref="QueuePanel"/>: the signal plus its display texts.</summary>
public sealed class QueueRowData
{
    public Signal Signal { get; init; } = null!;
    public string RoomName { get; init; } = "";
    public string TypeLabel { get; init; } = "";
    public Color TypeColor { get; init; }
    /// <summary>Optional second line (for example who sent it); hidden when blank.</summary>
    public string? ContextText { get; init; }
    /// <summary>Queue position shown as "#n", or null for none.</summary>
    public int? Position { get; init; }
    /// <summary>How many signals this card stands for; a badge shows from 2.</summary>
    public int CombinedCount { get; init; } = 1;
    public bool ShowActions { get; init; }
    /// <summary>Actions for the sender (cancel / done) instead of the receiver's (on my way / done).</summary>
    public bool SentActions { get; init; }
}
