/*
 * Shows Windows toasts for new signals and follow-up confirmations, and turns button presses on a
 * signal toast into API patch calls. Each signal toast gets a tag derived from the signal id, so
 * DismissSignalToast can remove that same toast later. The constructor subscribes the activation
 * handler and Dispose removes it. The handler parses the toast arguments, fetches the ApiClient
 * from the provider at the moment of the press and sends the patch on a background task. Every
 * public method swallows exceptions.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using RalvoLio.Windows.Api;

namespace RalvoLio.Windows.Services;

/// <summary>
/// Windows toast notifications for signals. The toast IS the alert:
/// banner + sound + quick actions that PATCH the signal via the
/// device bearer.
///
/// Action buttons activate the app in the background and run here
/// without a window. All failures (blocked notifications and the like)
/// are swallowed.
/// </summary>
public sealed class ToastService : IDisposable
{
    /// <summary>
    /// Called on each activation, so a client created or dropped after construction is seen; null
    /// means the press is ignored.
    /// </summary>
    private readonly Func<ApiClient?> _apiProvider;

    public ToastService(Func<ApiClient?> apiProvider)
    {
        _apiProvider = apiProvider;
        try { ToastNotificationManagerCompat.OnActivated += OnToastActivated; } catch { }
    }

    public void ShowNewSignal(Signal signal, string roomName, string typeLabel, string? requesterName,
        DesktopToastPreferences preferences)
    {
        if (!preferences.Enabled)
            return; // explicit suppression

        try
        {
            var builder = new ToastContentBuilder()
                .AddArgument("signalId", signal.Id)
                .AddText($"{roomName} · {typeLabel}");

            // Example: requester "R" with note "N" gives "R · N"; no requester gives just "N". The
            // note is left out when ShowNote is false or the note is blank.
            var sub = requesterName ?? "";
            if (preferences.ShowNote && !string.IsNullOrWhiteSpace(signal.Note))
                sub = string.IsNullOrEmpty(sub) ? signal.Note! : $"{sub} · {signal.Note}";
            // The second text line is omitted when both requester and note are empty.
            if (!string.IsNullOrEmpty(sub))
                builder.AddText(sub);

            AddAudio(builder, preferences.Sound);

            // Each button carries the action and signalId that OnToastActivated reads back.
            // Background activation lets the press be handled without opening a window.
            builder
                .AddButton(new ToastButton()
                    .SetContent(Strings.Common_OnMyWay)
                    .AddArgument("action", "acknowledge")
                    .AddArgument("signalId", signal.Id)
                    .SetBackgroundActivation())
                .AddButton(new ToastButton()
                    .SetContent(Strings.Common_Done)
                    .AddArgument("action", "done")
                    .AddArgument("signalId", signal.Id)
                    .SetBackgroundActivation());

            // The tag comes from the same Tag helper that DismissSignalToast uses to remove this
            // toast.
            builder.Show(t => t.Tag = Tag(signal.Id));
        }
        catch { /* notifications unavailable / blocked */ }
    }

    /// <summary>Soft confirmation after a successful On my way ack.</summary>
    public void ShowAcknowledged(string providerName, string roomName)
    {
        try
        {
            new ToastContentBuilder()
                .AddText(Strings.Common_OnMyWay)
                .AddText(Strings.Toast_ComingToRoom(providerName, roomName))
                .Show(t => t.Tag = "rm-ack");
        }
        catch { }
    }

    public void ShowDone(string roomName, string? clearedBy)
    {
        try
        {
            // Any other clearedBy value, including null, is reported as a manual clear.
            var how = clearedBy switch
            {
                "ble" => Strings.Toast_ClearedByArrival,
                "timeout" => Strings.Toast_ClearedByTimeout,
                _ => Strings.Toast_ClearedManually,
            };
            new ToastContentBuilder()
                .AddText(Strings.Toast_AllSet(roomName))
                .AddText(how)
                .Show(t => t.Tag = "rm-done");
        }
        catch { }
    }

    public void DismissSignalToast(string signalId)
    {
        // Builds the tag the same way ShowNewSignal did, so the matching toast is found.
        try { ToastNotificationManagerCompat.History.Remove(Tag(signalId)); }
        catch { }
    }

    private static void AddAudio(ToastContentBuilder builder, string sound)
    {
        // An unknown or empty sound name falls to the default IM sound; "none" makes the toast
        // silent.
        switch (sound)
        {
            case "none": builder.AddAudio(new ToastAudio { Silent = true }); break;
            case "bell": builder.AddAudio(new ToastAudio { Src = new Uri("ms-winsoundevent:Notification.Mail") }); break;
            case "blip": builder.AddAudio(new ToastAudio { Src = new Uri("ms-winsoundevent:Notification.SMS") }); break;
            case "pulse": builder.AddAudio(new ToastAudio { Src = new Uri("ms-winsoundevent:Notification.Reminder") }); break;
            default: builder.AddAudio(new ToastAudio { Src = new Uri("ms-winsoundevent:Notification.IM") }); break;
        }
    }

    /// <summary>
    /// A 20-character id keeps only its first 16 characters, giving "sig-" plus 16; ids of 16
    /// characters or fewer are used whole.
    /// </summary>
    private static string Tag(string signalId) =>
        "sig-" + (signalId.Length > 16 ? signalId[..16] : signalId);

    private void OnToastActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        try
        {
            var args = ToastArguments.Parse(e.Argument);
            // A click on the toast body carries only signalId, not action, so it stops here.
            if (!args.TryGetValue("action", out var action)) return;
            if (!args.TryGetValue("signalId", out var signalId)) return;
            // Only these two actions pass; the action string itself is sent as the patch value.
            if (action is not ("acknowledge" or "done")) return;

            var api = _apiProvider();
            if (api == null) return;

            // The handler returns without waiting for the network call, and failures inside the
            // task are caught there.
            _ = Task.Run(async () =>
            {
                try
                {
                    await api.PatchSignalAsync(signalId, action).ConfigureAwait(false);
                }
                catch { /* revoked/already cleared — the next sync reconciles */ }
            });
        }
        catch { }
    }

    public void Dispose()
    {
        try { ToastNotificationManagerCompat.OnActivated -= OnToastActivated; }
        catch { }
    }
}
