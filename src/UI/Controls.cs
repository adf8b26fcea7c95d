/*
 * Three of these controls (CardPanel, RoundedTextField and TagChip) paint themselves through the
 * same steps: they fill the whole client area with the parent's back colour so the corners outside
 * the curve blend in, then fill a path from Theme.RoundedRect. RoundedTextField stacks a
 * borderless TextBox and a placeholder Label in the same bounds, and shows exactly one of them
 * based on an editing flag and the text length. GroupedCheckList keeps a private list of row data
 * that runs in parallel with Items; AddHeader and AddRow extend both lists together, and its check
 * handler and row drawing look that data up by item index.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms.VisualStyles;

namespace RalvoLio.Windows.UI;

/// <summary>
/// A themed surface with a soft rounded border.
/// </summary>
public sealed class CardPanel : Panel
{
    /// <summary>
    /// Read on every paint and passed through Dpi.S before the path is built.
    /// </summary>
    public int CornerRadius { get; set; } = 16;

    public CardPanel()
    {
        // UserPaint with AllPaintingInWmPaint sends all drawing through OnPaint with no separate
        // background erase, and ResizeRedraw repaints the whole control on resize so the rounded
        // border follows the new size.
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw,
            true);
        // OnPaint fills with Theme.Card directly, so this setting mainly affects child controls
        // that take their parent's BackColor.
        BackColor = Theme.Card;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // With no parent this falls back to Theme.Background.
        using (var back = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            g.FillRectangle(back, ClientRectangle);

        // The rectangle is one pixel smaller than the control so the border stroke on the right
        // and bottom edges stays inside the client area; a 200×100 panel gives a 199×99 rectangle.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = Theme.RoundedRect(rect, Dpi.S(this, CornerRadius));
        using (var fill = new SolidBrush(Theme.Card))
            g.FillPath(fill, path);
        using (var border = new Pen(Theme.CardBorder, Dpi.Factor(this)))
            g.DrawPath(border, path);

        // Raises Paint so handlers draw over the finished card.
        base.OnPaint(e);
    }
}

/// <summary>
/// A rounded text input with an inset placeholder. This hosts a borderless
/// `TextBox` plus a placeholder `Label` that sits in the same inset as the editor's text and is
/// shown only while the field is empty and not being edited.
/// </summary>
public sealed class RoundedTextField : Control
{
    /// <summary>
    /// Shares its bounds with _placeholder, and UpdatePlaceholder keeps exactly one of the two
    /// visible.
    /// </summary>
    private readonly TextBox _editor;
    private readonly Label _placeholder;
    /// <summary>
    /// BeginEditing sets this, and losing focus clears it only when the editor is empty, so the
    /// placeholder comes back only for a field left blank.
    /// </summary>
    private bool _editing;

    public int MaxLength
    {
        get => _editor.MaxLength;
        set => _editor.MaxLength = value;
    }

    public string PlaceholderText
    {
        get => _placeholder.Text;
        set
        {
            // Re-evaluated at once so an empty, idle field shows the new text straight away.
            _placeholder.Text = value;
            UpdatePlaceholder();
        }
    }

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string Text
    {
        get => _editor.Text;
        set
        {
            // A null value counts as empty, and a value equal to the current text is not assigned,
            // so a no-op set raises no TextChanged on the editor or on this control.
            if ((value ?? "") != _editor.Text)
                _editor.Text = value ?? "";
        }
    }

    public RoundedTextField()
    {
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.ResizeRedraw,
            true);
        // The rounded background is filled by OnPaint.
        BackColor = Color.Transparent;
        Height = Dpi.S(this, 38);
        Cursor = Cursors.IBeam;

        // Multiline with AutoSize off lets ResizeEditor give the editor any height, and
        // AcceptsReturn makes Enter insert a line break.
        _editor = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = Theme.BodyFont,
            BackColor = Theme.Card,
            ForeColor = Theme.Ink,
            Multiline = true,
            AutoSize = false,
            AcceptsReturn = true,
            WordWrap = true,
            ScrollBars = ScrollBars.None,
        };
        // Its back colour matches the Theme.Card fill from OnPaint, so the label blends into the
        // field.
        _placeholder = new Label
        {
            AutoSize = false,
            Font = Theme.BodyFont,
            ForeColor = Theme.InkFaint,
            BackColor = Theme.Card,
            TextAlign = System.Drawing.ContentAlignment.TopLeft,
            Cursor = Cursors.IBeam,
        };

        // Re-raised so TextChanged subscribers on this control see edits made in the inner editor.
        _editor.TextChanged += (_, _) =>
        {
            UpdatePlaceholder();
            OnTextChanged(EventArgs.Empty);
        };
        // A field left with text keeps _editing true, but the text length alone keeps the
        // placeholder hidden.
        _editor.LostFocus += (_, _) =>
        {
            if (_editor.TextLength == 0)
                _editing = false;
            UpdatePlaceholder();
        };
        // The label covers the editor's area, so clicks on it never reach this control's OnClick
        // and need their own handler.
        _placeholder.Click += (_, _) => BeginEditing();

        Controls.Add(_editor);
        Controls.Add(_placeholder);
        // The resize that fired when Height was set returned early through the guard, so the first
        // layout happens here.
        ResizeEditor();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ResizeEditor();
    }

    /// <summary>
    /// This catches clicks on the margin around the editor.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        BeginEditing();
        base.OnClick(e);
    }

    protected override void OnEnter(EventArgs e)
    {
        // Tabbing in lands on this control, not on the editor the placeholder hides: hand it on.
        BeginEditing();
        base.OnEnter(e);
    }

    private void BeginEditing()
    {
        // The flag and visibility are updated before Focus because a hidden editor cannot take
        // focus.
        _editing = true;
        UpdatePlaceholder();
        _editor.Focus();
    }

    private void ResizeEditor()
    {
        // `OnResize` fires when the constructor sets `Height`, before `_editor` and
        // `_placeholder` exist - guard against that rather than crashing at startup.
        if (_editor is null)
            return;
        // The editor has 11 on each side and 4 on top and bottom, each passed through Dpi.S. At a
        // factor of 1, a 300×38 field gives bounds of (11, 4, 278, 30), and Math.Max keeps both
        // sizes at least 1 for tiny controls.
        var inset = Dpi.S(this, 11);
        _editor.Bounds = new Rectangle(
            inset,
            Dpi.S(this, 4),
            Math.Max(1, Width - Dpi.S(this, 22)),
            Math.Max(1, Height - Dpi.S(this, 8)));
        // Identical bounds put the placeholder text where typed text would begin.
        _placeholder.Bounds = _editor.Bounds;
        UpdatePlaceholder();
    }

    private void UpdatePlaceholder()
    {
        // Returns if the label has not been assigned yet.
        if (_placeholder is null)
            return;
        // An empty PlaceholderText means show is never true, so the editor always stays visible.
        var show = !_editing && _editor.TextLength == 0 && _placeholder.Text.Length > 0;
        _editor.Visible = !show;
        _placeholder.Visible = show;
        // Brings the visible control to the top of the z-order, over its hidden twin.
        if (show)
            _placeholder.BringToFront();
        else
            _editor.BringToFront();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var back = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            g.FillRectangle(back, ClientRectangle);

        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // The radius is the same value of 11 used for the editor's horizontal inset.
        using var path = Theme.RoundedRect(rect, Dpi.S(this, 11));
        using (var fill = new SolidBrush(Theme.Card))
            g.FillPath(fill, path);
        using (var border = new Pen(Theme.CardBorder, Dpi.Factor(this)))
            g.DrawPath(border, path);
    }
}

/// <summary>
/// A small rounded pill label.
/// </summary>
public sealed class TagChip : Label
{
    public Color FillColor { get; set; } = Theme.BrandYellow;
    public Color InkColor { get; set; } = Theme.OnYellow;

    public TagChip()
    {
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw,
            true);
        Font = Theme.ChipFont;
        // With AutoSize off, the caller sets the chip's size and the pill is drawn to fill it.
        AutoSize = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var back = new SolidBrush(Parent?.BackColor ?? Theme.Background))
            g.FillRectangle(back, ClientRectangle);

        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // Unlike CardPanel, this radius is fixed and does not follow a property.
        using var path = Theme.RoundedRect(rect, Dpi.S(this, 9));
        using (var fill = new SolidBrush(FillColor))
            g.FillPath(fill, path);

        // Text is centred in the whole pill, and base.OnPaint is not called, so the Label's own
        // text drawing never runs.
        TextRenderer.DrawText(g, Text, Font, rect, InkColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// Checkbox + colour-dot rows, optionally grouped under coloured section
/// headers - the multi-select counterpart to <see cref="ThemedComboBox" />,
/// where the colour swatch communicates which section a row belongs to.
/// Header and dimmed rows can't be checked.
/// </summary>
public sealed class GroupedCheckList : CheckedListBox
{
    public GroupedCheckList()
    {
        // With CheckOnClick, the first click on a row toggles it, with no separate click to select
        // it first.
        CheckOnClick = true;
        // Turned off so the list's height is not rounded to a whole number of rows.
        IntegralHeight = false;
        BorderStyle = BorderStyle.FixedSingle;
        Font = Theme.BodyFont;
        BackColor = Theme.Card;
        ForeColor = Theme.Ink;
        // ItemCheck fires before the state changes, so forcing NewValue to Unchecked keeps header
        // and dimmed rows unchecked whether the change comes from a click or from SetItemChecked.
        ItemCheck += (_, e) =>
        {
            if (IsHeaderRow(e.Index) || IsDimmedRow(e.Index))
                e.NewValue = CheckState.Unchecked;
        };
    }

    /// <summary>
    /// Entry i describes Items[i], and the two lists only stay aligned if items are added through
    /// AddHeader and AddRow.
    /// </summary>
    private readonly List<Row> _rows = [];
    private sealed class Row
    {
        public bool IsHeader;
        public Color Accent;
        public bool Dimmed;
    }

    // Cached - this renderer creates a `SolidBrush` per row, per paint, so
    // anything that can be allocated once up front is.
    private static readonly Font HeaderFont = new Font(Theme.SmallFont, FontStyle.Bold);

    /// <summary>
    /// Any index outside _rows, including -1, gives false.
    /// </summary>
    public bool IsHeaderRow(int index) => index >= 0 && index < _rows.Count && _rows[index].IsHeader;
    public bool IsDimmedRow(int index) => index >= 0 && index < _rows.Count && _rows[index].Dimmed;

    public void AddHeader(string text, Color accent)
    {
        Items.Add(text, false);
        _rows.Add(new Row { IsHeader = true, Accent = accent });
    }

    public void AddRow(string text, Color accent, bool dimmed, bool isChecked)
    {
        // A dimmed row never starts checked: dimmed true with isChecked true adds the item
        // unchecked.
        Items.Add(text, !dimmed && isChecked);
        _rows.Add(new Row { Accent = accent, Dimmed = dimmed });
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Items with no matching row data are left undrawn.
        if (e.Index < 0 || e.Index >= _rows.Count)
            return;
        var row = _rows[e.Index];
        var g = e.Graphics;
        var bounds = e.Bounds;
        var text = Items[e.Index]?.ToString() ?? "";
        using (var back = new SolidBrush(BackColor))
            g.FillRectangle(back, bounds);

        if (row.IsHeader)
        {
            // Headers have no checkbox or dot; the text is uppercased in HeaderFont and the accent
            // colour, 6 in from the left with 2 spare on the right.
            var rect = new Rectangle(
                bounds.X + Dpi.S(this, 6),
                bounds.Y,
                bounds.Width - Dpi.S(this, 8),
                bounds.Height);
            TextRenderer.DrawText(
                g, text.ToUpperInvariant(), HeaderFont, rect, row.Accent,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }

        // The glyph size comes from the system checkbox renderer, so the dot and label positions
        // adapt to it.
        var glyph = CheckBoxRenderer.GetGlyphSize(g, CheckBoxState.UncheckedNormal);
        var box = new Point(bounds.X + Dpi.S(this, 4), bounds.Y + (bounds.Height - glyph.Height) / 2);
        // The checked state and the dimmed flag together choose one of four glyph states.
        var checkState = GetItemChecked(e.Index)
            ? (row.Dimmed ? CheckBoxState.CheckedDisabled : CheckBoxState.CheckedNormal)
            : row.Dimmed ? CheckBoxState.UncheckedDisabled : CheckBoxState.UncheckedNormal;
        CheckBoxRenderer.DrawCheckBox(g, box, checkState);

        var dot = Dpi.S(this, 7);
        // Layout is checkbox, a gap of 6, dot, a gap of 6, label. At a factor of 1, with a 13-wide
        // glyph and bounds.X of 0, the box sits at 4, the dot at 23 and the label at 36.
        var x = bounds.X + Dpi.S(this, 4) + glyph.Width + Dpi.S(this, 6);
        var y = bounds.Y + (bounds.Height - dot) / 2;
        // Smoothing is saved and restored so only the dot is antialiased.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A dimmed row's dot uses the accent colour at alpha 90.
        using (var fill = new SolidBrush(row.Dimmed ? Color.FromArgb(90, row.Accent) : row.Accent))
            g.FillEllipse(fill, x, y, dot, dot);
        g.SmoothingMode = smoothing;

        var labelX = x + dot + Dpi.S(this, 6);
        var labelRect = new Rectangle(labelX, bounds.Y, bounds.Right - labelX - Dpi.S(this, 2), bounds.Height);
        TextRenderer.DrawText(
            g, text, Font, labelRect, row.Dimmed ? Theme.InkFaint : Theme.Ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
