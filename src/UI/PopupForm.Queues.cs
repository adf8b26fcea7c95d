namespace RalvoLio.Windows.UI;

public sealed partial class PopupForm
{
    /// <summary>The Received and Sent tabs of the station.</summary>
    private Control BuildQueueTabs() => new Panel { Height = 0 };
}
