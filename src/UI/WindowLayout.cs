namespace RalvoLio.Windows.UI;

/// <summary>Who scrolls when a dialog is shrunk to fit the work area.</summary>
public enum WorkAreaScrollOwner
{
    /// <summary>The form itself scrolls (<c>AutoScroll</c> on).</summary>
    Form,
    /// <summary>The form's content (e.g. a <see cref="VerticalScrollPanel"/>) scrolls; the form does not.</summary>
    Content,
}

/// <summary>Pure layout arithmetic behind <see cref="Dpi.FitToWorkArea"/> and <see cref="VerticalScrollPanel"/>.</summary>
internal static class WindowLayout
{
    public static bool FormAutoScroll(WorkAreaScrollOwner owner) => owner == WorkAreaScrollOwner.Form;

    /// <summary>
    /// Moves a window's origin so it lies inside the work area. A window larger than the work area
    /// keeps its left/top edge on the work area's left/top.
    /// </summary>
    public static (int X, int Y) ClampedOrigin(int left, int top, int width, int height, int workLeft, int workTop, int workRight, int workBottom)
        => (Clamp(left, width, workLeft, workRight), Clamp(top, height, workTop, workBottom));

    private static int Clamp(int origin, int extent, int low, int high)
        => Math.Max(low, Math.Min(origin, high - extent));

    /// <summary>Right edge children may reach: the client width minus a visible vertical scrollbar and the right padding.</summary>
    public static int VerticalViewportRight(int clientWidth, bool verticalScrollVisible, int scrollBarWidth, int paddingRight)
        => clientWidth - (verticalScrollVisible ? scrollBarWidth : 0) - paddingRight;

    /// <summary>The preferred width, shrunk so the child ends at the viewport's right edge; never grows past the preferred width, never below 0.</summary>
    public static int FittedChildWidth(int childLeft, int preferredWidth, int viewportRight)
        => Math.Max(0, Math.Min(preferredWidth, viewportRight - childLeft));
}
