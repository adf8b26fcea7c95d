/*
 * QrImage decodes the base64 payload after the first comma of a data URL into a standalone Bitmap
 * and returns null on any failure. Paints draws rounded chips and turns a UTC creation time into
 * elapsed-time text and a colour for that text.
 */
using System.Drawing.Drawing2D;

namespace RalvoLio.Windows.UI;

/// <summary>
/// Decodes a `data:image/...;base64,` URL (for example a 2FA QR code) into
/// something WinForms can draw, or null when it can't be read.
/// </summary>
public static class QrImage
{
    public static Image? FromDataUrl(string dataUrl)
    {
        try
        {
            var comma = dataUrl.IndexOf(',');
            // Without a comma, the whole string is decoded as base64.
            var data = Convert.FromBase64String(comma < 0 ? dataUrl : dataUrl[(comma + 1)..]);
            using var stream = new MemoryStream(data);
            using var raw = new Bitmap(stream);
            // Copying into a new Bitmap gives an image that does not depend on the stream, which
            // is disposed on return.
            return new Bitmap(raw);
        }
        catch
        {
            // Any exception, such as invalid base64 or bytes that are not an image, ends up here.
            return null;
        }
    }
}

/// <summary>
/// GDI+ drawing and formatting helpers used by the custom-painted list rows.
/// </summary>
public static class Paints
{
    public static void DrawChip(
        Graphics g,
        Rectangle rect,
        string text,
        Color color,
        Color? textColor = null,
        bool prominent = false,
        bool bold = false)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A prominent chip uses half the height as its radius, making a full pill.
        using var path = Theme.RoundedRect(rect, prominent ? rect.Height / 2 : Dpi.S(g, 9));
        // A non-prominent chip is a translucent tint of the colour (alpha 56 in dark theme, 40 in
        // light), while its text defaults to the full colour.
        using (var fill = new SolidBrush(prominent ? color : Color.FromArgb(Theme.IsDark ? 56 : 40, color)))
            g.FillPath(fill, path);
        TextRenderer.DrawText(g, text, bold ? Theme.SmallBoldFont : Theme.SmallFont, rect, textColor ?? color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    public static string FormatElapsed(DateTimeOffset createdUtc)
    {
        var elapsed = DateTimeOffset.UtcNow - createdUtc;
        // A creation time in the future counts as zero elapsed.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // One hour or more uses total hours, so 1h 5m 7s gives "1:05:07" and 26h gives "26:00:00";
        // under an hour, 4m 9s gives "4:09".
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{elapsed.Minutes}:{elapsed.Seconds:00}";
    }

    public static Color ElapsedColor(DateTimeOffset createdUtc)
    {
        // The comparison is strict, so exactly five minutes still gets InkSoft.
        return DateTimeOffset.UtcNow - createdUtc > TimeSpan.FromMinutes(5)
            ? Theme.SignalTextColor(Theme.StatusUrgent)
            : Theme.InkSoft;
    }

    public static string StatusLabel(string status)
    {
        return Strings.StatusLabel(status);
    }
}
