/*
 * A Button subclass painted entirely in its own OnPaint, with mouse enter and leave toggling a
 * hover flag and forcing a repaint. Each paint fills the parent's colour behind the corners and
 * builds a rounded path. It then takes one of three branches: an outline (with a hover tint), a
 * vertical gradient (only when GradientTop is set and the button is enabled), or a solid fill.
 * Centred text is drawn last. A disabled button is shown with reduced alpha rather than through
 * the base Button's appearance.
 */
using System.Drawing.Drawing2D;

namespace RalvoLio.Windows.UI;

/// <summary>
/// A flat button drawn as a rounded rectangle. In outline mode
/// it draws a border in <see cref="OutlineColor"/> with text in <see cref="OutlineTextColor"/>
/// (both default to <see cref="FillColor"/>, so callers can override either on an otherwise-stock
/// button); otherwise it fills with <see cref="FillColor"/> (a vertical gradient toward
/// <see cref="GradientTop"/> when given) and draws <see cref="TextColor"/>.
/// </summary>
public sealed class RoundedButton : Button
{
    public bool Outline { get; set; }
    public Color? OutlineColor { get; set; }
    public Color? OutlineTextColor { get; set; }
    /// <summary>
    /// Ignored in outline mode and while disabled; a disabled button falls back to the translucent
    /// solid fill.
    /// </summary>
    public Color? GradientTop { get; set; }
    /// <summary>
    /// Passed through Dpi.S on every paint.
    /// </summary>
    public int CornerRadius { get; set; } = 13;
    public Color FillColor { get; set; } = Theme.BrandYellow;
    public Color TextColor { get; set; } = Theme.OnYellow;

    /// <summary>
    /// Set by OnMouseEnter and cleared by OnMouseLeave.
    /// </summary>
    private bool _hover;

    public RoundedButton()
    {
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw,
            true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        Font = Theme.BodyFont;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        // Invalidate forces a repaint so the hover shading appears or clears at once.
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var back = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            g.FillRectangle(back, ClientRectangle);

        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = Theme.RoundedRect(rect, Dpi.S(this, CornerRadius));

        if (Outline)
        {
            // Falls back to FillColor, with a stroke width of 1.4 times Dpi.Factor.
            using var pen = new Pen(OutlineColor ?? FillColor, 1.4f * Dpi.Factor(this));
            g.DrawPath(pen, path);
            if (_hover)
            {
                // Hovering an outline button adds a faint FillColor tint at alpha 24 inside the
                // border.
                using var tint = new SolidBrush(Color.FromArgb(24, FillColor));
                g.FillPath(tint, path);
            }
        }
        else if (GradientTop is { } gradientTop && Enabled)
        {
            // On hover, both gradient stops are darkened by the same 0.05.
            var fill = _hover ? ControlPaint.Dark(FillColor, 0.05f) : FillColor;
            var top = _hover ? ControlPaint.Dark(gradientTop, 0.05f) : gradientTop;
            // The brush spans the full control while the path is one pixel smaller, so the
            // gradient runs from top colour to FillColor across the whole height.
            using var brush = new LinearGradientBrush(
                new Rectangle(0, 0, Width, Height), top, fill, LinearGradientMode.Vertical);
            g.FillPath(brush, path);
        }
        else
        {
            // A disabled button uses FillColor at alpha 120, and hover darkening applies only when
            // enabled.
            var fill = Enabled ? FillColor : Color.FromArgb(120, FillColor);
            if (_hover && Enabled) fill = ControlPaint.Dark(fill, 0.05f);
            using var brush = new SolidBrush(fill);
            g.FillPath(brush, path);
        }

        // In outline mode the text colour falls back to FillColor, and disabling then sets its
        // alpha to 150.
        var text = Outline ? OutlineTextColor ?? FillColor : TextColor;
        if (!Enabled) text = Color.FromArgb(150, text);
        TextRenderer.DrawText(g, Text, Font, rect, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis);
    }
}
