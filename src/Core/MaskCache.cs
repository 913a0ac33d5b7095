/*
 * Keeps two usage histories, mask texts and include/exclude selections, as JSON files under
 * Paths.History, each wrapped as {"history": [...]}. Reads normalize entries. Every record or
 * merge reloads the file, updates count, last-used time and pin state, then ranks the list. It
 * keeps at most 200 entries and writes the list back. Changed is raised after each successful
 * write so listeners can reload. Selections are matched through a string key built from their
 * cleaned include and exclude lists, and masks by case-insensitive normalized text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivaVo.Core;

public static class MaskCache
{
    public sealed class MaskEntry
    {
        [JsonPropertyName("text")]
        public string Text { get; set; } = "";

        [JsonPropertyName("pinned")]
        public bool Pinned { get; set; }

        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("last_used")]
        public string LastUsed { get; set; } = "";
    }

    public sealed class SelectionEntry
    {
        [JsonPropertyName("include")]
        public List<string> Include { get; set; } = new();

        [JsonPropertyName("exclude")]
        public List<string> Exclude { get; set; } = new();

        [JsonPropertyName("pinned")]
        public bool Pinned { get; set; }

        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("last_used")]
        public string LastUsed { get; set; } = "";
    }

    /// <summary>
    /// Applied after ranking, so entries past the first 200 are cut. Unpinned ones go before pinned
    /// ones.
    /// </summary>
    private const int Limit = 200;
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    public static event Action? Changed;
    private static string Dir => Paths.History;
    private static string MaskFile => Path.Combine(Dir, "mask_cache.json");
    private static string SelectionFile => Path.Combine(Dir, "profile_extension_pins.json");
    /// <summary>
    /// Local time to the second in a fixed-width, year-first format, so the ordinal string
    /// comparison in Sorted orders timestamps chronologically.
    /// </summary>
    private static string Now => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

    /// <summary>
    /// Yields an empty list when SafeFile.Read gives null, so callers never handle a missing file.
    /// </summary>
    private static List<T> Read<T>(string file) => SafeFile.Read<History<T>>(file, Json)?.Items ?? [];
    private static void Write<T>(string file, List<T> items)
    {
        // Listeners are notified only when SafeFile.Write reports success.
        if (SafeFile.Write(file, JsonSerializer.Serialize(new History<T> { Items = items }, Json)))
            Changed?.Invoke();
    }

    public static List<MaskEntry> Masks()
    {
        // Case-insensitive dedupe keeps the first entry in file order. Entries that normalize to
        // empty text are dropped, and each kept entry's Text is replaced by its normalized form.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<MaskEntry>();
        foreach (var item in Read<MaskEntry>(MaskFile))
        {
            var text = MaskText.ToText(MaskText.NormalizeTokens(item.Text));
            if (text.Length == 0 || !seen.Add(text)) continue;
            item.Text = text;
            list.Add(item);
        }
        return Sorted(list, item => item.Pinned, item => item.Count, item => item.LastUsed);
    }

    public static string RecordMask(string text, bool? pinned = null, bool remove = false)
    {
        var normalized = MaskText.ToText(MaskText.NormalizeTokens(text));
        // Nothing is written when the input normalizes to empty; the empty string signals that to
        // the caller.
        if (normalized.Length == 0) return "";
        var list = Masks();
        var item = list.FirstOrDefault(e => string.Equals(e.Text, normalized, StringComparison.OrdinalIgnoreCase));
        // With remove, an existing entry is deleted. Otherwise its count goes up, its time is
        // refreshed, and its pin changes only when pinned is given. A new entry starts at count 1.
        // Removing an absent mask still rewrites the file.
        if (item is not null && remove) list.Remove(item);
        else if (item is not null) { item.Count++; item.LastUsed = Now; if (pinned.HasValue) item.Pinned = pinned.Value; }
        else if (!remove) list.Add(new MaskEntry { Text = normalized, Pinned = pinned ?? false, Count = 1, LastUsed = Now });
        Write(MaskFile, Sorted(list, item => item.Pinned, item => item.Count, item => item.LastUsed).Take(Limit).ToList());
        return normalized;
    }

    public static List<string> CleanItems(IEnumerable<string> items)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Nulls become empty, items are trimmed, and empties and case-insensitive repeats are
        // dropped, keeping the first. Example: [" a ", "A", null, "b"] gives ["a", "b"].
        return items.Select(i => (i ?? "").Trim()).Where(i => i.Length > 0 && seen.Add(i)).ToList();
    }

    private static string Key(IEnumerable<string> include, IEnumerable<string> exclude)
        => string.Join("\u0001", CleanItems(include)) + "\u0002" + string.Join("\u0001", CleanItems(exclude));

    public static List<SelectionEntry> Selections()
        => Sorted(Read<SelectionEntry>(SelectionFile).Where(e => e.Include.Count + e.Exclude.Count > 0).ToList(),
            item => item.Pinned, item => item.Count, item => item.LastUsed);

    public static bool RecordSelection(IEnumerable<string> include, IEnumerable<string> exclude, bool? pinned = null, bool remove = false)
    {
        var inc = CleanItems(include);
        var exc = CleanItems(exclude);
        // Returns false only when both lists clean to empty. It returns true even when removing an
        // entry that was not there.
        if (inc.Count + exc.Count == 0) return false;
        var key = Key(inc, exc);
        var list = Selections();
        var item = list.FirstOrDefault(e => Key(e.Include, e.Exclude) == key);
        if (item is not null && remove) list.Remove(item);
        else if (item is not null) { item.Count++; item.LastUsed = Now; if (pinned.HasValue) item.Pinned = pinned.Value; }
        else if (!remove) list.Add(new SelectionEntry { Include = inc, Exclude = exc, Pinned = pinned ?? false, Count = 1, LastUsed = Now });
        Write(SelectionFile, Sorted(list, item => item.Pinned, item => item.Count, item => item.LastUsed).Take(Limit).ToList());
        return true;
    }

    public static (int Masks, int Selections) Merge(IEnumerable<MaskEntry> masks, IEnumerable<SelectionEntry> selections)
    {
        var addedMasks = 0;
        var addedSelections = 0;
        var localMasks = Masks();
        foreach (var source in masks)
        {
            var text = MaskText.ToText(MaskText.NormalizeTokens(source.Text));
            if (text.Length == 0) continue;
            var target = localMasks.FirstOrDefault(item => string.Equals(item.Text, text, StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                // Imported entries keep their pin and last-used time, with count raised to at
                // least 1. For existing entries only a pin is carried over; counts are not summed.
                localMasks.Add(new MaskEntry { Text = text, Pinned = source.Pinned, Count = Math.Max(1, source.Count), LastUsed = source.LastUsed });
                addedMasks++;
            }
            else if (source.Pinned) target.Pinned = true;
        }
        // Also rewrites when any source entry is pinned, even if that pin changed nothing locally.
        if (addedMasks > 0 || masks.Any(item => item.Pinned))
            Write(MaskFile, Sorted(localMasks, item => item.Pinned, item => item.Count, item => item.LastUsed).Take(Limit).ToList());

        var localSelections = Selections();
        foreach (var source in selections)
        {
            var include = CleanItems(source.Include);
            var exclude = CleanItems(source.Exclude);
            if (include.Count + exclude.Count == 0) continue;
            var key = Key(include, exclude);
            var target = localSelections.FirstOrDefault(item => Key(item.Include, item.Exclude) == key);
            if (target is null)
            {
                localSelections.Add(new SelectionEntry { Include = include, Exclude = exclude, Pinned = source.Pinned, Count = Math.Max(1, source.Count), LastUsed = source.LastUsed });
                addedSelections++;
            }
            else if (source.Pinned) target.Pinned = true;
        }
        if (addedSelections > 0 || selections.Any(item => item.Pinned))
            Write(SelectionFile, Sorted(localSelections, item => item.Pinned, item => item.Count, item => item.LastUsed).Take(Limit).ToList());
        // Counts only newly added entries, not pins applied to existing ones.
        return (addedMasks, addedSelections);
    }

    public static string SelectionLabel(IEnumerable<string> include, IEnumerable<string> exclude, Func<string, string> title)
    {
        string Compact(List<string> items)
        {
            if (items.Count == 0) return "-";
            // Shows up to six titles mapped through the caller's function. For example, eight
            // items give six titles followed by " +2", and an empty list shows "-".
            var text = string.Join(", ", items.Take(6).Select(title));
            return items.Count <= 6 ? text : $"{text} +{items.Count - 6}";
        }
        return Lang.F("ВКЛ: {0} | ИСКЛ: {1}", Compact(CleanItems(include)), Compact(CleanItems(exclude)));
    }

    private static List<T> Sorted<T>(List<T> items, Func<T, bool> pinned, Func<T, int> count, Func<T, string> last)
        => items.OrderByDescending(pinned).ThenByDescending(count).ThenByDescending(last, StringComparer.Ordinal).ToList();

    private sealed class History<T>
    {
        /// <summary>
        /// Gives each file the shape {"history": [...]}.
        /// </summary>
        [JsonPropertyName("history")]
        public List<T> Items { get; set; } = new();
    }
}
