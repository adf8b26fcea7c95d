/*
 * Stores one pending crash item and a list-shaped crash queue as JSON files. Any unreadable,
 * misshaped or rejected file is deleted and treated as absent, so nothing is thrown. Loads can
 * compare each root object's property names with an exact set through
 * CrashWireSnapshot.HasExactProperties, then apply the caller's retain filter. LoadAndPrune also
 * drops entries stamped at or before a cutoff and rewrites the file when anything was dropped.
 * Writes go through AtomicWrite and are then read back and reserialized, counting as success only
 * when the result matches the written JSON exactly.
 */
using System.Text.Json;

namespace RalvoLio.Windows.Services;

internal static class CrashQueueStorage
{
    /// <summary>
    /// Returns default when the file is missing. A file that fails the shape check or fails to
    /// parse is deleted before default is returned, as is one that deserializes to null or is
    /// rejected by retain.
    /// </summary>
    internal static T? LoadPending<T>(
        string pendingFile,
        JsonSerializerOptions options,
        Func<T, bool>? retain = null,
        IReadOnlySet<string>? exactProperties = null)
    {
        try
        {
            if (!File.Exists(pendingFile)) return default;
            var json = File.ReadAllText(pendingFile);
            // Property names are compared on the raw JSON before typed deserialization, so the
            // check sees exactly the keys present in the file.
            if (exactProperties != null)
            {
                using var document = JsonDocument.Parse(json);
                if (!CrashWireSnapshot.HasExactProperties(
                        document.RootElement, exactProperties.ToArray()))
                {
                    TryDelete(pendingFile);
                    return default;
                }
            }
            var pending = JsonSerializer.Deserialize<T>(json, options);
            if (pending != null && (retain == null || retain(pending)))
                return pending;
            TryDelete(pendingFile);
        }
        catch
        {
            TryDelete(pendingFile);
        }
        return default;
    }

    /// <summary>
    /// Returns true only when the atomic write succeeded and the file reads back and reserializes
    /// to the identical text. The file can remain on disk even when the read-back comparison
    /// returns false.
    /// </summary>
    internal static bool SavePending<T>(
        string pendingFile, T pending, JsonSerializerOptions options)
    {
        try
        {
            var json = JsonSerializer.Serialize(pending, options);
            if (!AtomicWrite(pendingFile, json)) return false;
            var loaded = JsonSerializer.Deserialize<T>(
                File.ReadAllText(pendingFile), options);
            return loaded != null
                && JsonSerializer.Serialize(loaded, options) == json;
        }
        catch
        {
            return false;
        }
    }

    internal static List<T> LoadAndPrune<T>(
        string queueFile,
        DateTimeOffset cutoff,
        Func<T, DateTimeOffset> timestamp,
        JsonSerializerOptions options,
        Func<T, bool>? retain = null,
        IReadOnlySet<string>? exactProperties = null)
    {
        if (!File.Exists(queueFile)) return [];
        // Holds one shape flag per array element, aligned by index with queue, and stays null when
        // no shape check is requested.
        List<bool>? exactShapes = null;
        List<T> queue;
        try
        {
            var json = File.ReadAllText(queueFile);
            queue = JsonSerializer.Deserialize<List<T>>(json, options) ?? [];
            if (exactProperties != null)
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                    throw new JsonException("Crash outbox must be an array.");
                exactShapes = document.RootElement.EnumerateArray()
                    .Select(value => CrashWireSnapshot.HasExactProperties(
                        value, exactProperties.ToArray()))
                    .ToList();
                // Equal counts keep exactShapes[index] in range inside the filter below.
                if (exactShapes.Count != queue.Count)
                    throw new JsonException("Crash outbox shape count mismatch.");
            }
        }
        catch
        {
            TryDelete(queueFile); // invalid outbox must not wedge startup
            return [];
        }

        // An item survives only if its shape flag holds, its timestamp is strictly after cutoff
        // and retain accepts it. For example, an item stamped exactly at cutoff is dropped.
        var pruned = queue
            .Where((item, index) =>
                (exactShapes == null || exactShapes[index])
                && timestamp(item) > cutoff
                && (retain == null || retain(item)))
            .ToList();
        // The file is rewritten only when something was dropped. If that rewrite fails, the whole
        // file is deleted and an empty list is returned.
        if (pruned.Count != queue.Count && !Save(queueFile, pruned, options))
        {
            TryDelete(queueFile);
            return [];
        }
        return pruned;
    }

    internal static bool Save<T>(
        string queueFile, IReadOnlyList<T> queue, JsonSerializerOptions options)
    {
        // An empty queue deletes the file instead of writing an empty array. It succeeds only if
        // neither a file nor a directory remains at that path.
        if (queue.Count == 0)
        {
            try
            {
                if (File.Exists(queueFile)) File.Delete(queueFile);
                return !File.Exists(queueFile) && !Directory.Exists(queueFile);
            }
            catch { return false; }
        }
        try
        {
            var json = JsonSerializer.Serialize(queue, options);
            if (!AtomicWrite(queueFile, json)) return false;
            var loaded = JsonSerializer.Deserialize<List<T>>(
                File.ReadAllText(queueFile), options);
            return loaded != null
                && JsonSerializer.Serialize(loaded, options) == json;
        }
        catch
        {
            return false;
        }
    }

    private static bool AtomicWrite(string target, string text)
    {
        // Text goes to a sibling .tmp file that is then moved over the target, so a failure while
        // writing leaves the target's previous content in place.
        var temp = target + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var stream = new FileStream(
                       temp, FileMode.Create, FileAccess.Write, FileShare.None,
                       bufferSize: 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                writer.Write(text);
                writer.Flush();
                // Flushing with true also asks the operating system to flush its buffers to disk
                // before the move.
                stream.Flush(true);
            }
            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch
        {
            // On failure only the temp file is removed; the target is left as it was.
            TryDelete(temp);
            return false;
        }
    }

    /// <summary>
    /// Errors are swallowed, so callers rely on this only as best-effort cleanup.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
