/*
 * Builds a fixed-width consent dialog for one pending crash. Controls are stacked top-down with a
 * running y offset in base-96 pixels, scaled through Pt and Sz. A link shows or hides a read-only
 * box holding the report preview. Each toggle switches the client area between two precomputed
 * heights, refits the window to the work area and moves the button row and footer. Either button
 * records its choice in Result, which otherwise stays NotNow.
 */
using RalvoLio.Windows.Services;

namespace RalvoLio.Windows.UI;

/// <summary>
/// The per-crash consent window. Stock dialog chrome, a fixed 460 px content column, and a Send
/// button that must be clicked. The detail box is collapsed by default and expands through a link.
/// </summary>
public sealed class CrashConsentForm : Form
{
    public enum Answer { NotNow, Send }
    public Answer Result { get; private set; } = Answer.NotNow;

    public CrashConsentForm(CrashReporter.PendingCrash crash)
    {
        Text = Strings.Crash_Title;
        Icon = AppIcon.Shared;
        // Automatic scaling is off because every position and size below is scaled by hand through
        // Pt and Sz.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        Font = Theme.BodyFont;

        const int formWidth = 460, contentWidth = 428;  // 16 px insets around a fixed text block
        int y = 16;                      // title → body → detail toggle (contiguous block)
        Controls.Add(new Label { Text = Strings.Crash_Title, Font = Theme.TitleFont, ForeColor = Theme.Ink,
            AutoSize = false, Location = this.Pt(16, y), Size = this.Sz(contentWidth, 24) });
        y += 26;
        const int bodyHeight = 72;
        Controls.Add(new Label { Text = Strings.Crash_Body, Font = Theme.LabelFont, ForeColor = Theme.InkSoft,
            AutoSize = false, Location = this.Pt(16, y), Size = this.Sz(contentWidth, bodyHeight) });
        // With y starting at 16, the title sits at 16, the body at 42 and y reaches 118, where the
        // link goes; the detail box lands 26 lower at 144.
        y += 76;

        var detail = new TextBox
        {
            Text = CrashReporter.Instance.PreviewText(crash),
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false,
            Font = new Font(FontFamily.GenericMonospace, 8f),
            BackColor = Theme.Card, ForeColor = Theme.InkSoft, BorderStyle = BorderStyle.FixedSingle,
            Visible = false, Location = this.Pt(16, y + 26), Size = this.Sz(contentWidth, 170),
        };
        // The detail box's own font is released with the window.
        Disposed += (_, _) => detail.Font.Dispose();

        var link = new LinkLabel
        {
            Text = Strings.Crash_SeeWhatWillBeSent,
            Font = Theme.LabelFont, ForeColor = Theme.InkFaint, LinkColor = Theme.InkSoft,
            ActiveLinkColor = Theme.Ink, BackColor = Theme.Background,
            AutoSize = false, Location = this.Pt(16, y), Size = this.Sz(contentWidth, 20),
        };
        link.LinkClicked += (_, _) =>
        {
            detail.Visible = !detail.Visible;
            // Visibility is flipped first because both the height chosen here and LayoutButtons
            // read it.
            ClientSize = this.Sz(formWidth, detail.Visible ? ExpandedHeight : CollapsedHeight);
            // FitToWorkArea may shrink the height just set if the monitor's work area cannot hold
            // it.
            this.FitToWorkArea(WorkAreaScrollOwner.Form);
            LayoutButtons();
        };
        Controls.Add(link);
        Controls.Add(detail);
        y += 24;                         // the Send button sits just below the (possibly revealed) detail

        // y is 142 here; LayoutButtons uses this as the collapsed button row top.
        _buttonRowTop = y;
        _send = NewButton(Strings.Crash_Send, primary: true, () => Close(Answer.Send));
        _notNow = NewButton(Strings.Crash_NotNow, primary: false, () => Close(Answer.NotNow));

        _footer = new Label { Text = Strings.Crash_WeAskEveryTime, Font = Theme.SmallFont, ForeColor = Theme.InkFaint,
            AutoSize = false, Location = this.Pt(16, y + 40), Size = this.Sz(contentWidth, 18) };
        Controls.Add(_footer);

        // This gives 142 + 40 + 18 + 16 + 34 = 250 collapsed and 446 expanded. The 196 equals the
        // detail box's 26 offset plus its 170 height, and LayoutButtons uses the same 196, so
        // these must change together.
        CollapsedHeight = y + 40 + 18 + 16 + 34;  // footer + bottom padding + buttons
        ExpandedHeight = CollapsedHeight + 196;

        ClientSize = this.Sz(formWidth, CollapsedHeight);
        this.FitToWorkArea(WorkAreaScrollOwner.Form);
        LayoutButtons();
        AcceptButton = _send;
    }

    private readonly RoundedButton _send, _notNow;
    private readonly Label _footer;
    private readonly int _buttonRowTop;
    private int CollapsedHeight { get; }
    private int ExpandedHeight { get; }

    private RoundedButton NewButton(string text, bool primary, Action onClick)
    {
        var button = new RoundedButton
        {
            Text = text,
            Outline = !primary,
            FillColor = primary ? Theme.BrandYellow : Theme.InkSoft,
            TextColor = primary ? Theme.Ink : Theme.InkSoft,
            OutlineColor = Theme.CardBorder,
            OutlineTextColor = Theme.InkSoft,
            Font = Theme.LabelFont, CornerRadius = 11, Size = this.Sz(110, 30),
        };
        button.Click += (_, _) => onClick();
        Controls.Add(button);
        return button;
    }

    private void LayoutButtons()
    {
        // The detail box is the only TextBox added, so this checks whether it is showing.
        // Collapsed, the buttons sit at 142 and the footer at 178.
        int baseY = _buttonRowTop + (Controls.OfType<TextBox>().Any(t => t.Visible) ? 196 : 0);
        _notNow.Location = this.Pt(16, baseY);
        // 334 = 16 + 428 − 110, so Send's right edge lines up with the content column.
        _send.Location = this.Pt(334, baseY);
        _footer.Location = this.Pt(16, baseY + 36);
    }

    private void Close(Answer answer)
    {
        Result = answer;
        // OK is set for both answers, so callers must read Result to tell Send from NotNow.
        DialogResult = DialogResult.OK;
        Close();
    }
}
