/*
 * Builds the About dialog entirely in its constructor: the icon, name and version at fixed
 * positions, then label/value rows for the paired office and this computer's role, one link label
 * for the legal pages, and a Done button. A running vertical cursor `y` carries each block's
 * position to the next, and the final value sets the client height. AddRow advances that cursor.
 * Dispose frees the rendered icon bitmap.
 */
using RalvoLio.Windows.Services;

namespace RalvoLio.Windows.UI;

/// <summary>
/// The About dialog: app icon, name and version, the office and this computer's role when paired,
/// and the legal links. Same chrome and hand-scaled layout as <see cref="CrashConsentForm"/>.
/// </summary>
public sealed class AboutForm : Form
{
    private const int FormWidth = 360, ContentWidth = 328, LabelWidth = 140;

    private const string Separator = "  ·  ";

    public AboutForm(AppState state)
    {
        Text = Strings.Menu_About;
        Icon = AppIcon.Shared;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        Font = Theme.BodyFont;

        // AppIcon.Render returns a bitmap the caller owns, so Dispose below frees it.
        Controls.Add(new PictureBox { Image = AppIcon.Render(this.S(48)), SizeMode = PictureBoxSizeMode.Zoom,
            Location = this.Pt(16, 16), Size = this.Sz(48, 48) });
        Controls.Add(new Label { Text = "RalvoLio", Font = Theme.TitleFont, ForeColor = Theme.Ink,
            AutoSize = false, Location = this.Pt(76, 18), Size = this.Sz(ContentWidth - 60, 24) });
        Controls.Add(new Label { Text = Strings.About_Version(UpdateService.CurrentVersion), Font = Theme.LabelFont,
            ForeColor = Theme.InkSoft, AutoSize = false, Location = this.Pt(76, 44), Size = this.Sz(ContentWidth - 60, 18) });

        // `y` is in unscaled units and only becomes pixels inside Pt and Sz; each row adds 22, and
        // the paired block adds 8 more.
        int y = 80;
        var pairing = state.Pairing;
        if (pairing is not null)
        {
            // The live office name wins; the name stored with the pairing covers a null or empty
            // one.
            var office = string.IsNullOrEmpty(state.Office.Name) ? pairing.OfficeName : state.Office.Name;
            AddRow(ref y, Strings.Label_Office, office);
            // The room is looked up by the pairing's id, with the stored room name as the
            // fallback; the flexible case passes null so its label spans the row.
            if (state.IsRoomMode) AddRow(ref y, Strings.Label_RoomComputer, state.RoomById(pairing.RoomId ?? "")?.Name ?? pairing.RoomName);
            else if (state.IsSharedMode) AddRow(ref y, Strings.Label_FlexibleWorkstation, null);
            else if (state.IsMemberMode) AddRow(ref y, Strings.Label_Member, pairing.MemberName);
            y += 8;
        }

        // One link label: "Terms · Privacy · License", each part opening its page.
        var links = new LinkLabel
        {
            Text = string.Join(Separator, LegalLinks.Pages.Select(l => l.Text())),
            Font = Theme.SmallFont, ForeColor = Theme.InkFaint, LinkColor = Theme.InkSoft,
            ActiveLinkColor = Theme.Ink, BackColor = Theme.Background,
            AutoSize = false, Location = this.Pt(16, y), Size = this.Sz(ContentWidth, 34),
        };
        // Each link range must match the joined text, so every part advances the start by its own
        // length plus the separator's five characters. Parts of 5, 7 and 7 characters start at 0,
        // 10 and 22.
        var start = 0;
        foreach (var (text, url) in LegalLinks.Pages)
        {
            // Text() is called again here, so it has to return the same string it gave the Join
            // above, or the ranges drift.
            var part = text();
            links.Links.Add(start, part.Length, url);
            start += part.Length + Separator.Length;
        }
        links.LinkClicked += (_, e) =>
        {
            // LinkData holds the URL passed to Links.Add above.
            if (e.Link?.LinkData is string url)
                LegalLinks.Open(url);
        };
        Controls.Add(links);
        y += 40;

        var close = new RoundedButton
        {
            Text = Strings.Common_Done,
            FillColor = Theme.BrandYellow, TextColor = Theme.OnYellow,
            Font = Theme.LabelFont, CornerRadius = 11,
            Location = this.Pt(FormWidth - 16 - 110, y), Size = this.Sz(110, 30),
            DialogResult = DialogResult.OK,
        };
        Controls.Add(close);
        // Enter and Escape both press Done, which closes the dialog with OK.
        AcceptButton = CancelButton = close;
        ActiveControl = close;

        // The height is the button's top plus its 30-unit height plus a 16-unit bottom margin.
        ClientSize = this.Sz(FormWidth, y + 30 + 16);
        this.FitToWorkArea(WorkAreaScrollOwner.Form);
    }

    /// <summary>A label/value line; a null or empty value lets the label span the row.</summary>
    private void AddRow(ref int y, string label, string? value)
    {
        var hasValue = !string.IsNullOrEmpty(value);
        Controls.Add(new Label { Text = label, Font = Theme.LabelFont, ForeColor = hasValue ? Theme.InkSoft : Theme.Ink,
            AutoSize = false, AutoEllipsis = true, Location = this.Pt(16, y),
            Size = this.Sz(hasValue ? LabelWidth : ContentWidth, 20) });
        if (hasValue)
            Controls.Add(new Label { Text = value, Font = Theme.LabelFont, ForeColor = Theme.Ink,
                AutoSize = false, AutoEllipsis = true, Location = this.Pt(16 + LabelWidth, y),
                Size = this.Sz(ContentWidth - LabelWidth, 20) });
        // 20 units of label height plus a 2-unit gap.
        y += 22;
    }

    protected override void Dispose(bool disposing)
    {
        // The picture box does not dispose its image itself.
        if (disposing)
            foreach (var picture in Controls.OfType<PictureBox>())
                picture.Image?.Dispose();
        base.Dispose(disposing);
    }
}
