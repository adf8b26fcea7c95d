namespace RalvoLio.Windows.UI;

/// <summary>
/// DropDownList combo that paints items+background in the theme colors, so the
/// native Windows dropdown always matches the active Light/Dark background.
/// </summary>
public sealed class ThemedComboBox : ComboBox
{
    public ThemedComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        DrawMode = DrawMode.OwnerDrawFixed;
        BackColor = Theme.Field;
        ForeColor = Theme.Ink;
        Font = Theme.BodyFont;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Draws the theme background and selection highlight before the text.
        // The closed box keeps the theme background, as it shows its text in the normal ink.
        if (!DroppedDown)
            e = new DrawItemEventArgs(e.Graphics, e.Font, e.Bounds, e.Index, e.State & ~DrawItemState.Selected, ForeColor, BackColor);
        e.DrawBackground();
        if (e.Index >= 0)
        {
            var rect = new Rectangle(e.Bounds.X + Dpi.S(this, 6), e.Bounds.Y,
                e.Bounds.Width - Dpi.S(this, 6), e.Bounds.Height);
            // Highlight text colour is used only inside the open list; the closed box shows the
            // selection in the normal ink.
            var selected = (e.State & DrawItemState.Selected) != 0 && DroppedDown;
            var text = GetItemText(Items[e.Index]);
            TextRenderer.DrawText(e.Graphics, text, Font, rect,
                selected ? SystemColors.HighlightText : ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        base.OnDrawItem(e);
    }
}
