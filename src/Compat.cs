using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace RalvoLio.Windows;

/// <summary>
/// .NET Core members that net48 lacks and Polyfill does not supply, so the code can use them as
/// written.
/// </summary>
internal static class Compat
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();
    private static readonly System.Reflection.PropertyInfo? DeviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");

    /// <summary>Control.DeviceDpi where the runtime has it (Mono's WinForms does not), else 96.</summary>
    internal static int DeviceDpiOrDefault(this Control control) =>
        DeviceDpiProperty?.GetValue(control) is int dpi && dpi > 0 ? dpi : 96;

    extension(Environment)
    {
        /// <summary>Milliseconds since the system started, from the monotonic high-resolution clock.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(string text)
    {
        /// <summary>The text's Unicode scalar values, a surrogate pair counting once.</summary>
        public IEnumerable<int> EnumerateRunes() => Runes(text);
    }

    private static IEnumerable<int> Runes(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsSurrogatePair(text, i)) { yield return char.ConvertToUtf32(text, i); i++; }
            else yield return text[i];
        }
    }

    extension(FileInfo info)
    {
        /// <summary>The final target of a link, or null when it cannot be resolved.</summary>
        public FileSystemInfo? ResolveLinkTarget(bool returnFinalTarget) =>
            FinalPath(info.FullName) is { } path ? new FileInfo(path) : null;
    }

    private static string? FinalPath(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            var resolved = realpath(path, IntPtr.Zero);
            if (resolved == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringAnsi(resolved); } finally { free(resolved); }
        }
        // FILE_FLAG_BACKUP_SEMANTICS opens directories too; the handle is needed only for the name.
        using var handle = CreateFileW(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
        if (handle.IsInvalid) return null;
        var name = new StringBuilder(1024);
        var length = GetFinalPathNameByHandleW(handle, name, name.Capacity, 0);
        if (length == 0 || length >= name.Capacity) return null;
        var final = name.ToString();
        return final.StartsWith(@"\\?\UNC\") ? @"\\" + final.Substring(8)
            : final.StartsWith(@"\\?\") ? final.Substring(4) : final;
    }

    extension(TextBox box)
    {
        /// <summary>A hint shown in the box while it is empty.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var label) ? label.Text : "";
            set => Placeholder(box).Text = value;
        }
    }

    private static Label Placeholder(TextBox box)
    {
        if (Placeholders.TryGetValue(box, out var existing)) return existing;
        var label = new Label { AutoSize = false, Dock = DockStyle.Fill, BackColor = Color.Transparent, Cursor = Cursors.IBeam };
        void Sync() { label.Visible = box.TextLength == 0; label.ForeColor = SystemColors.GrayText; label.Font = box.Font; }
        label.Click += (_, _) => box.Focus();
        box.TextChanged += (_, _) => Sync();
        box.FontChanged += (_, _) => Sync();
        box.Controls.Add(label);
        Placeholders.Add(box, label);
        Sync();
        return label;
    }

    [DllImport("libc", SetLastError = true)] private static extern IntPtr realpath(string path, IntPtr resolved);
    [DllImport("libc")] private static extern void free(IntPtr pointer);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share,
        IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle handle, StringBuilder name, int size, int flags);
}
