namespace RalvoLio.Windows.UI;

public sealed partial class PopupForm
{
    /// <summary>The compose card: signal type, recipients, note and send.</summary>
    private Control BuildComposeCard() => new Panel { Height = 0 };
}
