// Stand-in for Microsoft.Toolkit.Uwp.Notifications (the Windows notification centre), which needs WinRT.
// Show writes one line to standard output and puts the toast up as a small topmost window at the bottom
// right of the primary screen; a click on one of its buttons raises ToastNotificationManagerCompat.OnActivated
// with that button's arguments; a click on its text closes it, raising nothing. Sound is not played, only
// named in the printed line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        public string Tag { get; set; } = "";
    }
}

namespace Microsoft.Toolkit.Uwp.Notifications
{
    using global::Windows.UI.Notifications;

    public delegate void CustomizeToast(ToastNotification toast);

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public interface IToastButton { }

    public sealed class ToastButton : IToastButton
    {
        internal string Content = "";
        internal readonly ToastArguments Arguments = new();

        public ToastButton SetContent(string content) { Content = content; return this; }
        public ToastButton AddArgument(string key, string value) { Arguments.Set(key, value); return this; }

        /// <summary>Here every click raises OnActivated in the running app, so this changes nothing.</summary>
        public ToastButton SetBackgroundActivation() => this;
    }

    public sealed class ToastAudio
    {
        public bool Silent { get; set; }
        public Uri? Src { get; set; }
    }

    /// <summary>Activation arguments, written as key=value pairs joined by ';'.
    /// '%', ';' and '=' inside keys and values are written as %25, %3B and %3D.</summary>
    public sealed class ToastArguments
    {
        private readonly Dictionary<string, string> _values = new();

        internal void Set(string key, string value) => _values[key] = value;

        public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value);

        public static ToastArguments Parse(string toParse)
        {
            var args = new ToastArguments();
            foreach (var pair in toParse.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                args.Set(Unescape(i < 0 ? pair : pair.Substring(0, i)), i < 0 ? "" : Unescape(pair.Substring(i + 1)));
            }
            return args;
        }

        /// <summary>The first set of arguments with the second laid over it, as a string.</summary>
        internal static string Merge(ToastArguments under, ToastArguments over)
        {
            var merged = new ToastArguments();
            foreach (var p in under._values.Concat(over._values)) merged.Set(p.Key, p.Value);
            return merged.ToString();
        }

        public override string ToString() =>
            string.Join(";", _values.Select(p => Escape(p.Key) + "=" + Escape(p.Value)));

        private static string Escape(string s) => s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
        private static string Unescape(string s) => s.Replace("%3B", ";").Replace("%3D", "=").Replace("%25", "%");
    }

    public sealed class ToastContentBuilder
    {
        private readonly ToastArguments _arguments = new();
        private readonly List<string> _lines = new();
        private readonly List<ToastButton> _buttons = new();
        private ToastAudio? _audio;

        public ToastContentBuilder AddArgument(string key, string value) { _arguments.Set(key, value); return this; }
        public ToastContentBuilder AddText(string text) { _lines.Add(text); return this; }
        public ToastContentBuilder AddButton(IToastButton button) { if (button is ToastButton b) _buttons.Add(b); return this; }
        public ToastContentBuilder AddAudio(ToastAudio audio) { _audio = audio; return this; }

        public void Show(CustomizeToast customize)
        {
            var notification = new ToastNotification();
            customize(notification);
            var sound = _audio?.Silent == true ? "silent" : _audio?.Src?.ToString() ?? "default";
            var buttons = _buttons.Select(b => new ShownToastButton(b.Content, ToastArguments.Merge(_arguments, b.Arguments)));
            ToastNotificationManagerCompat.Show(new ShownToast(notification.Tag, _lines.ToArray(), buttons.ToArray(), sound));
        }
    }

    /// <summary>A toast as put up by Show.</summary>
    public sealed class ShownToast
    {
        internal ShownToast(string tag, string[] lines, ShownToastButton[] buttons, string sound)
        {
            Tag = tag; Lines = lines; Buttons = buttons; Sound = sound;
        }

        public string Tag { get; }
        public IReadOnlyList<string> Lines { get; }
        public IReadOnlyList<ShownToastButton> Buttons { get; }
        /// <summary>"silent", "default" or the sound's URI.</summary>
        public string Sound { get; }
        internal Form? Window; // touched on the UI thread only

        public override string ToString() => string.Join(" | ", new[] { "toast: " + Tag }.Concat(Lines)
            .Concat(Buttons.Count > 0 ? new[] { string.Join(" ", Buttons.Select(b => "[" + b.Content + "]")) } : new string[0])
            .Concat(new[] { "sound: " + Sound }));
    }

    public sealed class ShownToastButton
    {
        internal ShownToastButton(string content, string arguments) { Content = content; Arguments = arguments; }

        public string Content { get; }
        /// <summary>What OnActivated gets as Argument when this button is clicked.</summary>
        public string Arguments { get; }
    }

    public sealed class ToastNotificationActivatedEventArgsCompat
    {
        internal ToastNotificationActivatedEventArgsCompat(string argument) => Argument = argument;

        public string Argument { get; }
    }

    public sealed class ToastNotificationHistoryCompat
    {
        internal ToastNotificationHistoryCompat() { }

        public void Remove(string tag) => ToastNotificationManagerCompat.Close(t => t.Tag == tag);
    }

    public static class ToastNotificationManagerCompat
    {
        private static readonly object Gate = new();
        private static readonly List<ShownToast> Open = new();
        private static SynchronizationContext? _ui; // the WinForms thread that windows are made and closed on
        private static OnActivated? _onActivated;

        public static event OnActivated OnActivated
        {
            // The app subscribes on its UI thread, before any WinForms context is installed there (Application.Run
            // comes later), so one is made for that thread here; toasts shown from other threads then post to it.
            add
            {
                lock (Gate)
                {
                    _ui ??= SynchronizationContext.Current as WindowsFormsSynchronizationContext
                        ?? new WindowsFormsSynchronizationContext();
                    _onActivated += value;
                }
            }
            remove { lock (Gate) _onActivated -= value; }
        }

        public static ToastNotificationHistoryCompat History { get; } = new();

        /// <summary>The toasts now up, oldest first.</summary>
        public static IReadOnlyList<ShownToast> Shown { get { lock (Gate) return Open.ToArray(); } }

        /// <summary>Does what a click on the toast's button does.</summary>
        public static void Activate(string tag, int buttonIndex)
        {
            ShownToast? toast;
            lock (Gate) toast = Open.FirstOrDefault(t => t.Tag == tag);
            if (toast != null) Activate(toast, buttonIndex);
        }

        private static void Activate(ShownToast toast, int buttonIndex)
        {
            Close(t => t == toast);
            OnActivated? handlers;
            lock (Gate) handlers = _onActivated;
            handlers?.Invoke(new ToastNotificationActivatedEventArgsCompat(toast.Buttons[buttonIndex].Arguments));
        }

        internal static void Show(ShownToast toast)
        {
            Console.WriteLine(toast);
            lock (Gate)
            {
                CaptureUi();
                Close(t => t.Tag == toast.Tag); // a toast with the same tag is replaced
                Open.Add(toast);
            }
            OnUi(() => OpenWindow(toast));
        }

        internal static void Close(Func<ShownToast, bool> match)
        {
            ShownToast[] closing;
            lock (Gate)
            {
                closing = Open.Where(match).ToArray();
                Open.RemoveAll(t => closing.Contains(t));
            }
            foreach (var toast in closing)
                OnUi(() => toast.Window?.Close());
        }

        private static void CaptureUi()
        {
            if (_ui == null && SynchronizationContext.Current is WindowsFormsSynchronizationContext ui) _ui = ui;
        }

        /// <summary>Runs on the captured UI thread; with none, toasts are only recorded and printed.</summary>
        private static void OnUi(Action action)
        {
            var ui = _ui;
            if (ui == null) return;
            void Run()
            {
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine("toast window: " + ex.Message); }
            }
            try
            {
                if (SynchronizationContext.Current == ui) Run();
                else ui.Post(_ => Run(), null);
            }
            catch (Exception ex) { Console.Error.WriteLine("toast window: " + ex.Message); } // UI thread gone
        }

        private static void OpenWindow(ShownToast toast)
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            var bottom = area.Bottom - 12;
            lock (Gate)
            {
                if (!Open.Contains(toast)) return; // removed before its window came up
                // Stacks above the toasts already up.
                foreach (var t in Open.Where(t => t.Window != null)) bottom = Math.Min(bottom, t.Window!.Top - 8);
            }
            var form = new ToastForm(toast, i => Activate(toast, i), () => Close(t => t == toast));
            form.Location = new Point(area.Right - form.Width - 12, bottom - form.Height);
            toast.Window = form;
            form.Show();
        }
    }

    internal sealed class ToastForm : Form
    {
        public ToastForm(ShownToast toast, Action<int> click, Action dismiss)
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(43, 43, 43);
            ForeColor = Color.White;
            Width = 360;
            var y = 12;
            for (var i = 0; i < toast.Lines.Count; i++)
            {
                var label = new Label
                {
                    Text = toast.Lines[i], AutoEllipsis = true, Left = 12, Top = y, Width = Width - 24, Height = 22,
                    Font = i == 0 ? new Font(Font, FontStyle.Bold) : Font,
                };
                // As a banner is dismissed with a click, a click on the text closes the toast.
                label.Click += (_, _) => dismiss();
                Controls.Add(label);
                y += label.Height + 2;
            }
            var n = toast.Buttons.Count;
            for (var i = 0; i < n; i++)
            {
                var index = i;
                var width = (Width - 24 - 8 * (n - 1)) / n;
                var button = new Button
                {
                    Text = toast.Buttons[i].Content, Left = 12 + i * (width + 8), Top = y + 8, Width = width, Height = 30,
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(70, 70, 70),
                };
                button.Click += (_, _) => click(index);
                Controls.Add(button);
            }
            Height = y + (n > 0 ? 50 : 10);
        }

        protected override bool ShowWithoutActivation => true;
    }
}
