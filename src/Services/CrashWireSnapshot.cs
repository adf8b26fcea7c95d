/*
 * Checks that a crash report JSON string has exactly the expected wire shape and field values, and
 * supplies the exact-property check that CrashQueueStorage also uses. IsComplete parses the text
 * and requires an exact set of names at the root and in the app, system and context objects. It
 * then checks value types, formats and allowed values, and finally compares fields with the
 * caller's expected values. Any parse or access error makes it return false. Freeze returns an
 * existing string when present and calls compose only otherwise.
 */
using System.Text.Json;

namespace RalvoLio.Windows.Services;

internal static class CrashWireSnapshot
{
    internal static string Freeze(string? existing, Func<string> compose) =>
        existing ?? compose();

    /// <summary>
    /// A null expectedUptimeMs always yields false, because the parsed uptime must be an int and
    /// never equals null.
    /// </summary>
    internal static bool IsComplete(
        string wireJson,
        string expectedId,
        string platform,
        DateTimeOffset expectedAt,
        string expectedKind,
        string expectedReason,
        string expectedStack,
        string expectedScreen,
        int? expectedUptimeMs)
    {
        if (string.IsNullOrWhiteSpace(wireJson)) return false;
        try
        {
            using var json = JsonDocument.Parse(wireJson);
            var root = json.RootElement;
            // Key order does not matter, but any extra or missing key fails.
            if (!HasExactProperties(root, [
                    "id", "at", "kind", "consent", "app", "system", "reason", "stack", "context"]))
                return false;
            var app = root.GetProperty("app");
            var system = root.GetProperty("system");
            var context = root.GetProperty("context");
            if (!HasExactProperties(app, ["platform", "version", "channel"])
                || !HasExactProperties(system, ["os", "model", "locale"])
                || !HasExactProperties(context, ["screen", "uptimeMs", "paired", "lowMemory"])
                || !AreStrings(root, "id", "at", "kind", "consent", "reason", "stack")
                || !AreStrings(app, "platform", "version", "channel")
                || !AreStrings(system, "os", "model", "locale")
                || context.GetProperty("screen").ValueKind != JsonValueKind.String)
                return false;
            var uptime = context.GetProperty("uptimeMs");
            var paired = context.GetProperty("paired").ValueKind;
            var lowMemory = context.GetProperty("lowMemory").ValueKind;
            var id = root.GetProperty("id").GetString()!;
            var at = root.GetProperty("at").GetString()!;
            var kind = root.GetProperty("kind").GetString()!;
            var reason = root.GetProperty("reason").GetString()!;
            var stack = root.GetProperty("stack").GetString()!;
            var screen = context.GetProperty("screen").GetString()!;
            var channel = app.GetProperty("channel").GetString()!;
            // The id must parse as a hyphenated 36-character GUID with '4' at index 14 and one of
            // 8, 9, a or b (either case) at index 19. The at value must be whole-second UTC with a
            // literal Z, carrying no fraction or offset.
            if (!Guid.TryParseExact(id, "D", out _) || id.Length != 36
                || id[14] != '4' || "89abAB".IndexOf(id[19]) < 0
                || !DateTimeOffset.TryParseExact(
                    at, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsedAt)
                || !uptime.TryGetInt32(out var parsedUptime) || parsedUptime < 0
                || kind is not ("crash" or "hang" or "fatal")
                || screen is not (
                    "queue" or "other" or "send" or "line" or "settings"
                    or "pairing" or "unknown" or "onboarding")
                || channel is not ("release" or "beta")
                || reason.EnumerateRunes().Count() is < 1 or > 300
                || stack.EnumerateRunes().Count() > 8_000)
                return false;
            // The expected time is truncated to whole seconds to match the wire precision. For
            // example, 12:00:05.750 compares equal to a parsed 12:00:05.
            var expectedTicks = expectedAt.UtcDateTime.Ticks;
            var expectedTruncated = new DateTimeOffset(
                expectedAt.UtcDateTime.AddTicks(-(expectedTicks % TimeSpan.TicksPerSecond)),
                TimeSpan.Zero);
            // Paired may be true or false, but lowMemory must be the literal false. Consent must
            // equal "once", and model must be "x64" or "x86".
            return uptime.ValueKind == JsonValueKind.Number
                && paired is JsonValueKind.True or JsonValueKind.False
                && lowMemory == JsonValueKind.False
                && id == expectedId && parsedAt == expectedTruncated
                && kind == expectedKind && reason == expectedReason
                && stack == expectedStack && screen == expectedScreen
                && parsedUptime == expectedUptimeMs
                && root.GetProperty("consent").GetString() == "once"
                && app.GetProperty("platform").GetString() == platform
                && IsBoundedNonblank(app.GetProperty("version").GetString(), 40)
                && IsBoundedNonblank(system.GetProperty("os").GetString(), 80)
                && system.GetProperty("model").GetString() is "x64" or "x86"
                && IsBoundedNonblank(system.GetProperty("locale").GetString(), 40);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Non-objects fail. Names are counted before the set comparison, so duplicates fail:
    /// {"a":1,"a":2} against ["a"] gives 2 names against 1 expected and returns false.
    /// </summary>
    internal static bool HasExactProperties(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        var names = value.EnumerateObject().Select(property => property.Name).ToList();
        return names.Count == expected.Length
               && names.ToHashSet().SetEquals(expected);
    }

    /// <summary>
    /// GetProperty throws on a missing name. IsComplete calls this only after the exact-property
    /// checks, and its catch would turn a throw into false.
    /// </summary>
    private static bool AreStrings(JsonElement value, params string[] names) =>
        names.All(name => value.GetProperty(name).ValueKind == JsonValueKind.String);

    /// <summary>
    /// Null, empty and whitespace-only strings fail, and the limit is counted in Unicode scalar
    /// values rather than UTF-16 chars.
    /// </summary>
    private static bool IsBoundedNonblank(string? value, int maxCodePoints) =>
        !string.IsNullOrWhiteSpace(value)
        && value.EnumerateRunes().Count() <= maxCodePoints;
}
