namespace RalvoLio.Windows.UI;

/// <summary>
/// A vertically-scrolling container that reflows its children to its own width: a plain
/// <see cref="Panel"/> doesn't shrink its children once a vertical scrollbar appears, leaving
/// controls clipped at the viewport's right edge. This re-fits each child's width to the client
/// width minus any visible vertical scrollbar, on every layout pass. A child's width is fitted
/// from its preferred width (captured when the control is added) via
/// <see cref="WindowLayout.FittedChildWidth"/>.
/// </summary>
public sealed class VerticalScrollPanel : Panel
{
    /// <summary>
    /// Re-entrancy guard: setting a child's Width below triggers another layout pass, which must
    /// not fit children again.
    /// </summary>
    private bool _fittingChildren;
    private readonly Dictionary<Control, int> _preferredWidths = [];

    public VerticalScrollPanel() => AutoScroll = true;

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // The width at the moment of adding is treated as the preferred width; later fitted widths
        // never overwrite it.
        if (e.Control is Control control)
            _preferredWidths[control] = control.Width;
    }

    protected override void OnControlRemoved(ControlEventArgs e)
    {
        if (e.Control is Control control)
            _preferredWidths.Remove(control);
        base.OnControlRemoved(e);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Nested layout passes caused by our own width changes just run the base layout.
        if (_fittingChildren)
        {
            base.OnLayout(levent);
            return;
        }

        _fittingChildren = true;
        try
        {
            // Base layout runs first so VerticalScroll.Visible reflects the current content height
            // before the viewport is measured.
            base.OnLayout(levent);
            var right = WindowLayout.VerticalViewportRight(
                ClientSize.Width,
                VerticalScroll.Visible,
                SystemInformation.VerticalScrollBarWidth,
                Padding.Right);
            foreach (Control child in Controls)
            {
                // Children not seen by OnControlAdded fall back to their current width.
                if (!_preferredWidths.TryGetValue(child, out var preferred))
                    preferred = child.Width;
                var fitted = WindowLayout.FittedChildWidth(child.Left, preferred, right);
                if (child.Width != fitted)
                    child.Width = fitted;
            }
            // Keep vertical scrolling while suppressing a meaningless horizontal scrollbar.
            HorizontalScroll.Maximum = 0;
            // Second base pass repositions content after the widths changed, which can also toggle
            // the scrollbar.
            base.OnLayout(levent);
            if (HorizontalScroll.Visible)
            {
                HorizontalScroll.Enabled = false;
                HorizontalScroll.Visible = false;
            }
        }
        finally
        {
            _fittingChildren = false;
        }
    }
}
