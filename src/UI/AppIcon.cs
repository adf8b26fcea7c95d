/*
 * Draws the app icon artwork at any size, and caches one 32-pixel icon made from that artwork for
 * the windows to share.
 */
using System.Drawing.Drawing2D;

namespace RalvoLio.Windows.UI;

/// <summary>The application icon: a brand-yellow rounded square with a dark "R".</summary>
public static class AppIcon
{
    private static Icon? _shared;

    /// <summary>
    /// Built on first use and reused after that.
    /// </summary>
    public static Icon Shared => _shared ??= Icon.FromHandle(Render(32).GetHicon());

    /// <summary>Draws the icon artwork at <paramref name="size"/> pixels; the caller owns the bitmap.</summary>
    internal static Bitmap Render(int size)
    {
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);
        // The path spans size − 1 so its right and bottom edges stay inside the bitmap. The corner
        // radius is a fifth of the size, so 48 gives 9.
        using (var path = Theme.RoundedRect(new Rectangle(0, 0, size - 1, size - 1), size / 5))
        using (var fill = new SolidBrush(Color.FromArgb(0xFF, 0xC8, 0x3D)))
            g.FillPath(fill, path);
        using var font = new Font(FontFamily.GenericSansSerif, size * 0.62f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(Color.FromArgb(0x2E, 0x24, 0x08));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The glyph is 62% of the size, about 29.8 px at 48, and sits 4% below center.
        g.DrawString("R", font, ink, new RectangleF(0, size * 0.04f, size, size), format);
        return bitmap;
    }
}
