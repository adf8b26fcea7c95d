/*
 * Draws a vertical list of queue cards by hand and turns clicks on the drawn buttons into events
 * that carry the signal id. SetRows stores the rows and sizes the control from PreferredHeightFor
 * and RowHeight. OnPaint then draws each card through DrawRow, which refills _hitZones as it
 * draws, and OnMouseMove and OnMouseClick test the pointer against those zones. Zones are cleared
 * and rebuilt only while painting, so a click is matched against the buttons last drawn. With no
 * rows, DrawEmptyState draws an outline icon and centered text instead of cards.
 */
using System.Windows.Forms;

namespace RalvoLio.Windows.UI;

// Queue-specific operator card list.
public sealed class QueuePanel : Panel
{
    /// <summary>
    /// Raised only for a non-sent row whose status is "waiting", when its capsule button is
    /// clicked.
    /// </summary>
    public event Action<string>? AcknowledgeClicked;
    /// <summary>
    /// Raised by the Done button in sent mode and by the check circle otherwise.
    /// </summary>
    public event Action<string>? DoneClicked;
    /// <summary>
    /// Raised only from sent-mode rows, whose left button is Cancel.
    /// </summary>
    public event Action<string>? CancelClicked;
    public string EmptyText { get; set; } = Strings.Queue_NoOneWaiting;
    public string EmptySubtitle { get; set; } = "";
    /// <summary>
    /// Picks the empty-state icon: the closed outline when true, the arc shape when false.
    /// </summary>
    public bool EmptyIsSent { get; set; }
    public bool IsEmpty => _rows.Count == 0;

    /// <summary>
    /// SetRows stores the caller's list reference, so later changes to that list show up on the
    /// next repaint.
    /// </summary>
    List<QueueRowData> _rows = [];
    /// <summary>
    /// Holds one entry per card that shows actions, rebuilt on every paint. WaitingButton is the
    /// Cancel rectangle when Cancel is true, the on-my-way rectangle for waiting rows, and
    /// Rectangle.Empty otherwise, which contains no point.
    /// </summary>
    private readonly List<(Rectangle WaitingButton, Rectangle Done, string Id, string Status, bool Cancel)> _hitZones = [];
    /// <summary>
    /// Last pointer position in client coordinates, read while painting to shade buttons under the
    /// pointer.
    /// </summary>
    private Point _mouse = Point.Empty;

    public QueuePanel()
    {
        // The control paints everything itself, and double buffering keeps the repaint on every
        // mouse move from flickering. ResizeRedraw is needed because card layout depends on Width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Background;
    }

    public void SetRows(List<QueueRowData> rows)
    {
        _rows = rows;
        // PreferredHeightFor works in unscaled units and Dpi.S converts the total to pixels.
        // Invalidate then repaints, which also rebuilds the hit zones for the new rows.
        Height = Dpi.S(this, PreferredHeightFor(rows));
        Invalidate();
    }

    public int PreferredHeightFor(List<QueueRowData> rows)
    {
        // An empty list gets 76 units, or 98 when a subtitle needs its own line.
        if (rows.Count == 0) return string.IsNullOrWhiteSpace(EmptySubtitle) ? 76 : 98;
        var total = 0;
        // Each card is followed by an 8-unit gap, the same spacing OnPaint uses. For example, a
        // card with context and a note but no combined badge is 80+18+18 = 116, giving 124 with
        // the gap.
        foreach (var row in rows) total += RowHeight(row) + 8;
        return Math.Max(44, total);
    }

    // Card height adapts: +18 per present optional line (context / note),
    // +36 for the combined badge strip when actions are shown.
    private static int RowHeight(QueueRowData row)
    {
        // The 80-unit base holds the header line and the status chip row.
        var height = 80;
        if (!string.IsNullOrWhiteSpace(row.ContextText)) height += 18;
        if (!string.IsNullOrWhiteSpace(row.Signal.Note)) height += 18;
        // The extra 36 units give the action buttons their own line under the chips when a
        // combined badge is shown; DrawRow moves the buttons down by the same 36 (see buttonRowY).
        if (row.ShowActions && row.CombinedCount >= 2) height += 36;
        return height;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The panel repaints on every move so hover shading follows the pointer, even off the
        // buttons.
        _mouse = e.Location;
        var hover = _hitZones.Any(z => z.WaitingButton.Contains(e.Location) || z.Done.Contains(e.Location));
        Cursor = hover ? Cursors.Hand : Cursors.Default;
        Invalidate();
        base.OnMouseMove(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Zones are checked in paint order, and the first hit raises one event and returns.
        foreach (var zone in _hitZones)
        {
            if (zone.WaitingButton.Contains(e.Location))
            {
                // A click in the left rectangle raises Cancel for sent rows, and Acknowledge only
                // when the stored status is "waiting". Otherwise the same zone's Done rectangle is
                // tested next.
                if (zone.Cancel) { CancelClicked?.Invoke(zone.Id); return; }
                if (zone.Status == "waiting") { AcknowledgeClicked?.Invoke(zone.Id); return; }
            }
            if (zone.Done.Contains(e.Location)) { DoneClicked?.Invoke(zone.Id); return; }
        }
        // The base handler runs only when no button was hit, so MouseClick subscribers never see
        // button clicks.
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
        // Zones are cleared before anything is drawn. The empty state adds none, so clicks do
        // nothing while the list is empty.
        _hitZones.Clear();
        if (_rows.Count == 0)
        {
            DrawEmptyState(g);
            return;
        }

        var y = 0;
        foreach (var row in _rows)
        {
            var height = Dpi.S(this, RowHeight(row));
            DrawRow(g, new Rectangle(0, y, Width, height), row);
            // The gap is scaled separately from the card height, and y is the top of the next
            // card.
            y += height + Dpi.S(this, 8);
        }
    }

    // Kept per-panel: the icon pair is queue-specific (sent + waiting paths).
    private void DrawEmptyState(System.Drawing.Graphics g)
    {
        // The float factor places the vector icon points. Dpi.S returns whole values for the
        // boxes.
        var scale = Dpi.Factor(this);
        var center = Width / 2f;
        var iconSize = Dpi.S(this, string.IsNullOrWhiteSpace(EmptySubtitle) ? 58 : 82);
        // At factor 1 with no subtitle and Height 76, iconSize is 58 and iconY = max(8, 9) = 9, so
        // the text box spans 35 to 59. With a subtitle, Height 98 and iconSize 82 give iconY = 8,
        // the text at 34 and the subtitle at 58 to 82.
        var iconY = Math.Max(Dpi.S(this, 8), (Height - iconSize) / 2f);
        using var pen = new System.Drawing.Pen(Theme.InkFaint, 1.5f * scale)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };
        if (EmptyIsSent)
        {
            // The polyline ends on its first point to close the outline, and DrawLine adds one
            // inner stroke.
            g.DrawLines(pen,
            [
                new System.Drawing.PointF(center - 10f * scale, iconY + 8f * scale),
                new System.Drawing.PointF(center + 11f * scale, iconY),
                new System.Drawing.PointF(center + 4f * scale, iconY + 20f * scale),
                new System.Drawing.PointF(center - 1f * scale, iconY + 12f * scale),
                new System.Drawing.PointF(center - 10f * scale, iconY + 8f * scale)
            ]);
            g.DrawLine(pen, center - 1f * scale, iconY + 12f * scale, center + 11f * scale, iconY);
        }
        else
        {
            // GDI+ angles run clockwise from the +x axis, so a start of 8° with a 164° sweep draws
            // the lower part of the ellipse. Two slanted sides and a base follow.
            g.DrawArc(pen, center - 11f * scale, iconY + 3f * scale, 22f * scale, 17f * scale, 8, 164);
            g.DrawLine(pen, center - 11f * scale, iconY + 12f * scale, center - 6f * scale, iconY + 21f * scale);
            g.DrawLine(pen, center + 11f * scale, iconY + 12f * scale, center + 6f * scale, iconY + 21f * scale);
            g.DrawLine(pen, center - 6f * scale, iconY + 21f * scale, center + 6f * scale, iconY + 21f * scale);
        }
        var textBounds = new Rectangle(0, (int)iconY + Dpi.S(this, 26), Width, Dpi.S(this, 24));
        TextRenderer.DrawText(g, EmptyText, Theme.BodyFont, textBounds, Theme.InkSoft, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (!string.IsNullOrWhiteSpace(EmptySubtitle))
        {
            var subtitleBounds = new Rectangle(Dpi.S(this, 16), (int)iconY + Dpi.S(this, 50), Width - Dpi.S(this, 32), Dpi.S(this, 24));
            TextRenderer.DrawText(g, EmptySubtitle, Theme.SmallFont, subtitleBounds, Theme.InkFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    private void DrawRow(System.Drawing.Graphics g, Rectangle bounds, QueueRowData row)
    {
        // The card is 1 unit narrower and 3 units shorter than its slot, so the border and the
        // shadow copy shifted 2 units down stay inside it.
        var card = new Rectangle(bounds.X, bounds.Y, bounds.Width - Dpi.S(this, 1), bounds.Height - Dpi.S(this, 3));
        using (var path = Theme.RoundedRect(new Rectangle(card.X, card.Y + Dpi.S(this, 2), card.Width, card.Height), Dpi.S(this, 13)))
        using (var shadow = new SolidBrush(Color.FromArgb(Theme.IsDark ? 0 : 11, Theme.Ink)))
            g.FillPath(shadow, path);
        using (var path = Theme.RoundedRect(card, Dpi.S(this, 13)))
        {
            using (var fill = new SolidBrush(Theme.Card)) g.FillPath(fill, path);
            using var border = new System.Drawing.Pen(Theme.CardBorder, Dpi.Factor(this));
            g.DrawPath(border, path);
        }

        var iconSize = Dpi.S(this, 24);
        var iconBounds = new Rectangle(card.X + Dpi.S(this, 16), card.Y + Dpi.S(this, 9), iconSize, iconSize);
        DrawGlowDot(g, iconBounds, row.TypeColor);

        var textLeft = iconBounds.Right + Dpi.S(this, 12);
        var elapsed = Paints.FormatElapsed(row.Signal.CreatedAtUtc);
        var textFlags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        // The timer is measured first because it is right-aligned 16 units from the card edge, and
        // the heading texts are fitted into the room left of it.
        var elapsedSize = TextRenderer.MeasureText(g, elapsed, Theme.TimerFont, Size.Empty, textFlags);
        var elapsedBounds = new Rectangle(card.Right - elapsedSize.Width - Dpi.S(this, 16), card.Y + Dpi.S(this, 10), elapsedSize.Width, Dpi.S(this, 22));
        TextRenderer.DrawText(g, elapsed, Theme.TimerFont, elapsedBounds, Paints.ElapsedColor(row.Signal.CreatedAtUtc), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | textFlags);

        var leadingLimit = Math.Max(0, elapsedBounds.Left - textLeft - Dpi.S(this, 8));
        // The room name keeps its measured width but is capped at the larger of 72 units and 56%
        // of the free space. With 200 free, the cap is 112: a 150-wide name is cut to 112 with an
        // ellipsis, while a 60-wide name keeps 60.
        var roomWidth = Math.Min(TextRenderer.MeasureText(g, row.RoomName, Theme.HeadingFont, Size.Empty, textFlags).Width, Math.Max(Dpi.S(this, 72), (int)(leadingLimit * .56)));
        var roomBounds = new Rectangle(textLeft, card.Y + Dpi.S(this, 10), roomWidth, Dpi.S(this, 22));
        TextRenderer.DrawText(g, row.RoomName, Theme.HeadingFont, roomBounds, Theme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | textFlags);

        var typeLeft = roomBounds.Right + Dpi.S(this, 8);
        // The type label takes whatever is left before the timer. Max(0, …) stops the width from
        // going negative when the room name reaches past it.
        var typeBounds = new Rectangle(typeLeft, card.Y + Dpi.S(this, 10), Math.Max(0, elapsedBounds.Left - typeLeft - Dpi.S(this, 8)), Dpi.S(this, 22));
        TextRenderer.DrawText(g, row.TypeLabel, Theme.BodyFont, typeBounds, Theme.SignalTextColor(row.TypeColor), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | textFlags);

        // Optional lines start 34 units down and each adds 18, matching RowHeight.
        var textY = card.Y + Dpi.S(this, 34);
        if (!string.IsNullOrWhiteSpace(row.ContextText))
        {
            var contextBounds = new Rectangle(textLeft, textY, card.Right - textLeft - Dpi.S(this, 16), Dpi.S(this, 17));
            TextRenderer.DrawText(g, row.ContextText, Theme.LabelFont, contextBounds, Theme.InkSoft, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | textFlags);
            textY += Dpi.S(this, 18);
        }
        if (!string.IsNullOrWhiteSpace(row.Signal.Note))
        {
            var noteBounds = new Rectangle(textLeft, textY, card.Right - textLeft - Dpi.S(this, 16), Dpi.S(this, 17));
            TextRenderer.DrawText(g, row.Signal.Note, Theme.LabelFont, noteBounds, Theme.InkSoft, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | textFlags);
            textY += Dpi.S(this, 18);
        }

        var chipY = textY + Dpi.S(this, 4);
        var statusText = Paints.StatusLabel(row.Signal.Status);
        var statusSize = TextRenderer.MeasureText(g, statusText, Theme.SmallFont, Size.Empty, textFlags);
        var chipWidth = statusSize.Width + Dpi.S(this, 18);
        var chipBounds = new Rectangle(textLeft, chipY + Dpi.S(this, 3), chipWidth, Dpi.S(this, 28));
        var chipColor = Theme.StatusColor(row.Signal.Status);
        // Only a "waiting" status gets bold text in the OnYellow color.
        Paints.DrawChip(g, chipBounds, statusText, chipColor, row.Signal.Status == "waiting" ? Theme.OnYellow : Theme.StatusTextColor(row.Signal.Status), bold: row.Signal.Status == "waiting");

        if (row.CombinedCount >= 2)
        {
            var badgeText = Strings.Queue_CombinedBadge(row.CombinedCount);
            var badgeSize = TextRenderer.MeasureText(g, badgeText, Theme.SmallFont, Size.Empty, textFlags);
            var badgeWidth = badgeSize.Width + Dpi.S(this, 14);
            var badgeBounds = new Rectangle(chipBounds.Right + Dpi.S(this, 8), chipY + Dpi.S(this, 6), badgeWidth, Dpi.S(this, 22));
            Paints.DrawChip(g, badgeBounds, badgeText, Theme.StatusAcknowledged, Theme.StatusTextColor("acknowledged"), bold: false);
            // chipBounds now points at the badge, so the position label below follows it rather
            // than the status chip.
            chipBounds = badgeBounds;
        }

        if (row.Position is { } position)
        {
            var badge = "#" + position;
            var badgeSize = TextRenderer.MeasureText(g, badge, Theme.SmallBoldFont, Size.Empty, textFlags);
            var badgeBounds = new Rectangle(chipBounds.Right + Dpi.S(this, 8), chipY + Dpi.S(this, 6), badgeSize.Width, Dpi.S(this, 22));
            TextRenderer.DrawText(g, badge, Theme.SmallBoldFont, badgeBounds, Theme.InkFaint, TextFormatFlags.VerticalCenter | textFlags);
        }

        // Without actions no zone is added, so clicks on this card do nothing.
        if (!row.ShowActions) return;

        // This 36-unit shift is the same amount RowHeight adds for the badge strip.
        var buttonRowY = chipY + Dpi.S(this, row.CombinedCount >= 2 ? 36 : 0);
        if (row.SentActions)
        {
            var done = new Rectangle(card.Right - Dpi.S(this, 86), buttonRowY + Dpi.S(this, 2), Dpi.S(this, 70), Dpi.S(this, 30));
            // Done is 70 wide with 16 units of margin on the right. Cancel ends 8 units before
            // Done, since done.Left-104+96 = done.Left-8.
            var cancel = new Rectangle(done.Left - Dpi.S(this, 104), buttonRowY + Dpi.S(this, 2), Dpi.S(this, 96), Dpi.S(this, 30));
            DrawRowButton(g, cancel, Strings.Common_Cancel, Theme.StatusUrgent, filled: false, enabled: true);
            DrawRowButton(g, done, Strings.Common_Done, Theme.StatusDone, filled: true, enabled: true);
            _hitZones.Add((cancel, done, row.Signal.Id, row.Signal.Status, true));
            return;
        }

        var waiting = row.Signal.Status == "waiting";
        var doneButton = new Rectangle(card.Right - Dpi.S(this, 50), buttonRowY + Dpi.S(this, 1), Dpi.S(this, 34), Dpi.S(this, 34));
        var waitingWidth = Dpi.S(this, 92);
        var waitingTextSize = TextRenderer.MeasureText(g, Strings.Common_OnMyWay, Theme.LabelFont, Size.Empty, textFlags);
        // The on-my-way button is at least 92 units wide and grows to its text width plus 26 for
        // longer translations.
        var onMyWayWidth = Math.Max(waitingWidth, waitingTextSize.Width + Dpi.S(this, 26));
        // It sits 8 units left of the 34-unit check circle.
        var waitingButton = new Rectangle(doneButton.Left - onMyWayWidth - Dpi.S(this, 8), buttonRowY + Dpi.S(this, 1), onMyWayWidth, Dpi.S(this, 34));
        if (waiting)
        {
            DrawRowButton(g, waitingButton, Strings.Common_OnMyWay, Theme.StatusAcknowledged, filled: true, enabled: true, capsule: true);
        }
        DrawDoneCircle(g, doneButton, doneButton.Contains(_mouse));
        // A non-waiting row stores Rectangle.Empty, so no Acknowledge click can come from a button
        // that was not drawn.
        _hitZones.Add((waiting ? waitingButton : Rectangle.Empty, doneButton, row.Signal.Id, row.Signal.Status, false));
    }

    // Soft glow halo + solid bubble.
    private void DrawGlowDot(System.Drawing.Graphics g, Rectangle bounds, Color color)
    {
        // The halo is the full icon box at alpha 56.
        using (var halo = new SolidBrush(Color.FromArgb(56, color)))
            g.FillEllipse(halo, bounds);
        var inset = Dpi.S(this, 6);
        // The core is inset 6 on every side, so the 24-unit box leaves a 12-unit solid dot.
        var core = Rectangle.Inflate(bounds, -inset, -inset);
        using var fill = new SolidBrush(color);
        g.FillEllipse(fill, core);
    }

    private void DrawDoneCircle(System.Drawing.Graphics g, Rectangle rect, bool hover)
    {
        // Under the pointer the fill is darkened by 5%.
        using (var fill = new SolidBrush(hover ? ControlPaint.Dark(Theme.StatusDone, .05f) : Theme.StatusDone))
            g.FillEllipse(fill, rect);
        var scale = Dpi.Factor(this);
        using var pen = new System.Drawing.Pen(Color.White, 2.4f * scale)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };
        // The check points are laid out for the 34-unit circle that DrawRow passes in.
        g.DrawLines(pen,
        [
            new System.Drawing.PointF(rect.X + 9f * scale, rect.Y + 17f * scale),
            new System.Drawing.PointF(rect.X + 15f * scale, rect.Y + 23f * scale),
            new System.Drawing.PointF(rect.X + 26f * scale, rect.Y + 11f * scale)
        ]);
    }

    private void DrawRowButton(System.Drawing.Graphics g, Rectangle rect, string text, Color color, bool filled, bool enabled, bool capsule = false)
    {
        // A disabled button is drawn at alpha 110 and never gets hover shading.
        if (!enabled) color = Color.FromArgb(110, color);
        var hover = enabled && rect.Contains(_mouse);
        // Capsule buttons use half the height as the radius, which gives fully round ends.
        using var path = Theme.RoundedRect(rect, capsule ? rect.Height / 2 : Dpi.S(this, 11));
        if (filled)
        {
            using var fill = new SolidBrush(hover ? ControlPaint.Dark(color, .05f) : color);
            g.FillPath(fill, path);
            TextRenderer.DrawText(g, text, Theme.LabelFont, rect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        // Outline buttons get only a faint alpha-24 tint on hover, under the border.
        if (hover)
        {
            using var fill = new SolidBrush(Color.FromArgb(24, color));
            g.FillPath(fill, path);
        }
        using var border = new System.Drawing.Pen(color, 1.4f * Dpi.Factor(this));
        g.DrawPath(border, path);
        TextRenderer.DrawText(g, text, Theme.LabelFont, rect, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
