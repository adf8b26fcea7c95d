namespace RalvoLio.Windows.UI;

/// <summary>
/// Per-monitor DPI helpers. All pixel values throughout the UI are laid out at 96 DPI and scaled
/// at use-time through these extensions, which read <c>DeviceDpi</c>; this is why the main forms set
/// <c>AutoScaleMode = AutoScaleMode.None</c>. Painting uses <see cref="S(Graphics,int)"/>, which
/// scales at the DPI of the <see cref="Graphics"/> itself.
/// </summary>
internal static class Dpi
{
    public const int BaseDpi = 96;

    /// <summary>
    /// At 144 DPI the factor is 1.5, so S(16) gives 24 and U(24) gives 16; rounding means S then U
    /// may not return the exact starting value.
    /// </summary>
    public static float Factor(this Control c) => c.DeviceDpiOrDefault() / (float)BaseDpi;

    /// <summary>base-96 value → device pixels</summary>
    public static int S(this Control c, int value) => (int)Math.Round(value * c.Factor());

    /// <summary>device pixels → base-96 value</summary>
    public static int U(this Control c, int value) => (int)Math.Round(value / c.Factor());

    public static Point Pt(this Control c, int x, int y) => new(c.S(x), c.S(y));
    public static Size Sz(this Control c, int w, int h) => new(c.S(w), c.S(h));
    public static Rectangle R(this Control c, int x, int y, int w, int h) => new(c.S(x), c.S(y), c.S(w), c.S(h));
    public static Padding Pad(this Control c, int left, int top, int right, int bottom) => new(c.S(left), c.S(top), c.S(right), c.S(bottom));
    public static Padding Pad(this Control c, int all) => new(c.S(all));

    /// <summary>Keeps a dialog inside the monitor it is (or will be) shown on: caps <c>MinimumSize</c>
    /// when the work area can't hold it, shrinks <c>ClientSize</c> to what fits inside the work area
    /// with this form's frame, and, once the window is shown, moves it fully on-screen.</summary>
    public static void FitToWorkArea(this Form form, WorkAreaScrollOwner scrollOwner)
    {
        form.AutoScroll = WindowLayout.FormAutoScroll(scrollOwner);

        // A shown form uses its current monitor; before that, the monitor under the cursor stands
        // in for where the dialog is expected to appear.
        var wa = (form.Visible && form.IsHandleCreated
            ? Screen.FromControl(form)
            : Screen.FromPoint(Cursor.Position)).WorkingArea;
        var frame = FrameSize(form);
        var margin = form.S(8);
        // Never goes below 200 scaled pixels, so on a tiny work area the form can still exceed it;
        // the 8 px margin keeps the frame off the edge.
        int availW = Math.Max(form.S(200), wa.Width - frame.Width - margin);
        int availH = Math.Max(form.S(200), wa.Height - frame.Height - margin);
        // An empty MinimumSize is left alone; otherwise it is capped so it cannot force the window
        // past the work area.
        if (form.MinimumSize != Size.Empty)
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, availW + frame.Width), Math.Min(form.MinimumSize.Height, availH + frame.Height));
        form.ClientSize = new Size(Math.Min(form.ClientSize.Width, availW), Math.Min(form.ClientSize.Height, availH));

        if (form.Visible && form.IsHandleCreated)
        {
            // Only a visible window with a handle is moved, since Left and Top before showing
            // don't reflect where StartPosition will place it.
            var (x, y) = WindowLayout.ClampedOrigin(form.Left, form.Top, form.Width, form.Height, wa.Left, wa.Top, wa.Right, wa.Bottom);
            if (x != form.Left || y != form.Top) form.Location = new Point(x, y);
        }
    }

    /// <summary>Non-client size (width/height) of a form's frame, measured from its bounds once the
    /// handle exists; approximated from its border style otherwise.</summary>
    private static Size FrameSize(Form form)
    {
        if (form.IsHandleCreated)
        {
            var client = form.RectangleToScreen(form.ClientRectangle);
            var frameWidth = form.Bounds.Width - client.Width;
            var frameHeight = form.Bounds.Height - client.Height;
            // A negative difference means the measurement is unusable, so it falls through to the
            // estimate.
            if (frameWidth >= 0 && frameHeight >= 0) return new Size(frameWidth, frameHeight);
        }
        // Estimate of 8 by 31 base-96 pixels for a standard framed window before its handle
        // exists; a borderless form has no frame.
        return form.FormBorderStyle == FormBorderStyle.None ? Size.Empty : new Size(form.S(8), form.S(31));
    }

    /// <summary>Scales a base-96 value at a Graphics context's own DPI — use while painting, where
    /// <c>e.Graphics.DpiX</c> is the painted surface's DPI.</summary>
    public static float Factor(Graphics g) => g.DpiX / BaseDpi;

    public static int S(Graphics g, int value) => (int)Math.Round(value * Factor(g));
}
