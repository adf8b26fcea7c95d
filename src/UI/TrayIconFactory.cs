using System.Drawing.Drawing2D;

namespace RalvoLio.Windows.UI;

/// <summary>Tray icons: the app icon, with a red count badge ("9+" above 9) when count &gt; 0.</summary>
internal static class TrayIconFactory
{
    // One icon per distinct badge (0..9 and 9+), kept for the process lifetime, so the native
    // icon handles are created once and never leak per update.
    private static readonly Dictionary<int, Icon> Cache = [];

    public static Icon Get(int count)
    {
        var key = Math.Max(0, Math.Min(count, 10));
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
            if (key == 0) return Cache[0] = AppIcon.Shared;
            using var bitmap = AppIcon.Render(32);
            DrawBadge(bitmap, key > 9 ? "9+" : key.ToString());
            return Cache[key] = Icon.FromHandle(bitmap.GetHicon());
        }
    }

    private static void DrawBadge(Bitmap bitmap, string text)
    {
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        int size = bitmap.Width, height = size * 5 / 8, width = text.Length > 1 ? size * 7 / 8 : height;
        var badge = new Rectangle(size - width, 0, width - 1, height - 1);
        using (var path = Theme.RoundedRect(badge, height / 2))
        {
            using var fill = new SolidBrush(Color.FromArgb(0xE0, 0x2F, 0x2F));
            g.FillPath(fill, path);
            using var ring = new Pen(Color.White, Math.Max(1f, size / 32f));
            g.DrawPath(ring, path);
        }
        using var font = new Font(FontFamily.GenericSansSerif, height * 0.72f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(text, font, Brushes.White, new RectangleF(badge.X, badge.Y + 1, badge.Width + 1, badge.Height), format);
    }
}
