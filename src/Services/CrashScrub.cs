using System.Text.RegularExpressions;

namespace RalvoLio.Windows.Services;

/// <summary>
/// Holds the user texts (signal notes) that may be on screen, per source, so a crash report can
/// have them removed before it is stored. Thread-safe; callers may hold their own locks.
/// </summary>
public static class CrashScrub
{
    internal const string Placeholder = "[note]";

    private static readonly object Gate = new();
    // What each source shows now.
    private static readonly Dictionary<string, HashSet<string>> Current = new();
    // Everything each source showed in its current session (until replaced or retired).
    private static readonly Dictionary<string, HashSet<string>> Session = new();
    // Texts of retired sources: they were on screen in this process, so they stay scrubbed.
    private static readonly HashSet<string> Retired = new(StringComparer.Ordinal);

    /// <summary>Replaces the source's current set; its session bank is kept.</summary>
    public static void ReplaceUserTexts(string source, IEnumerable<string?> texts)
    {
        var set = Clean(texts);
        lock (Gate) Current[source] = set;
    }

    /// <summary>Adds the texts to the source's session bank.</summary>
    public static void RetainUserTextsForSession(string source, IEnumerable<string?> texts)
    {
        var set = Clean(texts);
        lock (Gate)
        {
            if (Session.TryGetValue(source, out var bank)) bank.UnionWith(set);
            else Session[source] = set;
        }
    }

    /// <summary>Starts a new session for the source: both its current set and its session bank
    /// become exactly these texts; the old ones were on screen in this process, so they retire.</summary>
    public static void ReplaceSessionUserTexts(string source, IEnumerable<string?> texts)
    {
        var set = Clean(texts);
        lock (Gate)
        {
            foreach (var old in new[] { Current, Session })
                if (old.TryGetValue(source, out var bank)) Retired.UnionWith(bank);
            Current[source] = set;
            Session[source] = new HashSet<string>(set, StringComparer.Ordinal);
        }
    }

    /// <summary>Ends the source's entries; their texts move to the process-wide retired bank.</summary>
    public static void RetireUserTextsForProcess(string source)
    {
        lock (Gate)
        {
            if (Current.TryGetValue(source, out var current)) Retired.UnionWith(current);
            if (Session.TryGetValue(source, out var session)) Retired.UnionWith(session);
            Current.Remove(source);
            Session.Remove(source);
        }
    }

    /// <summary>Replaces every held text (current, session, retired) with the placeholder, in one
    /// pass with the longest text first.</summary>
    internal static string Scrub(string text)
    {
        List<string> held;
        lock (Gate)
        {
            held = Current.Values.Concat(Session.Values).SelectMany(s => s)
                .Concat(Retired).Distinct(StringComparer.Ordinal).ToList();
        }
        if (held.Count == 0 || string.IsNullOrEmpty(text)) return text;
        var pattern = string.Join("|", held.OrderByDescending(t => t.Length).Select(Regex.Escape));
        return Regex.Replace(text, pattern, Placeholder, RegexOptions.CultureInvariant);
    }

    private static HashSet<string> Clean(IEnumerable<string?>? texts) =>
        new((texts ?? []).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!),
            StringComparer.Ordinal);
}
