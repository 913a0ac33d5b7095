/*
 * Builds an in-memory, case-insensitive index over an archive's entry list, keyed by
 * backslash-separated relative path. The constructor stores each entry, adds directory entries for
 * any missing ancestors, and then groups everything by parent path, with the empty string as the
 * root. Files, SizeOf and NeedsPassword expand a directory to every file beneath it by prefix
 * match.
 */
namespace PrivaVo.Core;

/// <summary>One path inside an archive listing. Rel uses backslashes, no leading separator.</summary>
public sealed record ArchiveEntry(string Rel, bool IsDir, long Size, DateTime? Modified, bool Encrypted)
{
    /// <summary>
    /// With no backslash, LastIndexOf gives -1, so the slice starts at 0 and returns all of Rel;
    /// "A\b.txt" gives "b.txt".
    /// </summary>
    public string Name => Rel[(Rel.LastIndexOf('\\') + 1)..];
    public string Parent => Rel.LastIndexOf('\\') is var i and >= 0 ? Rel[..i] : "";
}

/// <summary>
/// A listable archive keyed by relative path ("Dir\file.txt"). Directories are synthesized as
/// prefixes so the explorer can enter folders that have no explicit entries.
/// </summary>
public sealed class ArchiveIndex
{
    public string File { get; }
    public string Source { get; }
    public string Stage { get; }
    public string? Password { get; set; }                                                     // never logged
    public int Unsafe { get; }

    private readonly Dictionary<string, ArchiveEntry> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<ArchiveEntry>> _children = new(StringComparer.OrdinalIgnoreCase);

    public ArchiveIndex(string file, string source, string stage, string? password, IEnumerable<ArchiveEntry> entries, int unsafeEntries = 0)
    {
        File = file;
        Source = source;
        Stage = stage;
        Password = password;
        Unsafe = unsafeEntries;

        foreach (ArchiveEntry entry in entries)
        {
            // An explicit entry replaces any directory entry synthesized earlier for the same
            // path.
            _byPath[entry.Rel] = entry;
            // Stops at the first indexed ancestor, because that ancestor's own ancestors were
            // filled when it was added.
            for (string dir = entry.Parent; dir.Length > 0 && !_byPath.ContainsKey(dir); dir = Up(dir))
                _byPath[dir] = new ArchiveEntry(dir, true, 0, null, false);
        }

        // Grouping runs only after every path is final, so replaced entries are never listed
        // twice.
        foreach (ArchiveEntry entry in _byPath.Values)
        {
            if (!_children.TryGetValue(entry.Parent, out List<ArchiveEntry>? list))
                _children[entry.Parent] = list = [];
            list.Add(entry);
        }
    }

    private static string Up(string rel) => rel.LastIndexOf('\\') is var i and >= 0 ? rel[..i] : "";

    public int Count => _byPath.Count;

    public IReadOnlyList<ArchiveEntry> Children(string dir) =>
        _children.TryGetValue(dir, out List<ArchiveEntry>? list) ? list : Array.Empty<ArchiveEntry>();

    public ArchiveEntry? Find(string rel) => _byPath.TryGetValue(rel, out ArchiveEntry? entry) ? entry : null;

    public bool HasDir(string rel)
    {
        // The empty path is the root, which always counts as a directory.
        if (rel.Length == 0) return true;
        ArchiveEntry? entry = Find(rel);
        return entry != null && entry.IsDir;
    }

    public IEnumerable<ArchiveEntry> Files(ArchiveEntry item)
    {
        if (!item.IsDir) return [item];
        // The trailing separator keeps "A" from matching files under "AB".
        string prefix = item.Rel + "\\";
        return _byPath.Values.Where(e => !e.IsDir && e.Rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Negative sizes count as zero, so file sizes 10 and -1 sum to 10.
    /// </summary>
    public long SizeOf(ArchiveEntry dir) => Files(dir).Sum(e => Math.Max(0L, e.Size));

    public bool NeedsPassword(IEnumerable<ArchiveEntry> items) => items.Any(i => Files(i).Any(e => e.Encrypted));
}
