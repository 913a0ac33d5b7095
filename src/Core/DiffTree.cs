/*
 * Compares two folder trees by listing both sides of the same relative path together, starting at
 * the roots, and emits one DiffEntry per path with a verdict and details for each side. Folders
 * present on both sides are descended into. A path that exists on one side only, or a file facing
 * a folder, is summarised with its whole size and file count instead of being descended. Files on
 * both sides are judged by write time and then by length, and Build reads no content. Content
 * hashes a pair on request; its result can be stored in the entry's settable Content, which the
 * flag properties combine with Kind.
 */
namespace PrivaVo.Core;

/// <summary>Что сравнение нашло с каждым путём.</summary>
public enum DiffKind { OnlyLeft, OnlyRight, LeftNewer, RightNewer, SizeDiffers, TypeDiffers, Same, Failed }

/// <summary>Что вышло из содержимого одинаковых по размеру файлов.</summary>
public enum ContentState { NotChecked, Same, Differs, Failed }

/// <summary>Одна из двух сторон сравнения.</summary>
public sealed class DiffSide
{
    public bool Exists { get; init; }
    public bool IsDir { get; init; }
    public long Size { get; init; }
    public DateTime? Modified { get; init; }
    public int Files { get; init; }
    /// <summary>
    /// This shared instance has all-default fields and stands for a side that does not exist.
    /// </summary>
    public static readonly DiffSide None = new();
}

/// <summary>Одна строка: путь и приговор ему.</summary>
public sealed class DiffEntry
{
    public string Rel { get; init; } = "";
    public DiffKind Kind { get; init; }
    public DiffSide Left { get; init; } = DiffSide.None;
    public DiffSide Right { get; init; } = DiffSide.None;
    public string Error { get; init; } = "";
    /// <summary>
    /// Content and ContentError stay settable after construction because hashing happens after
    /// Build.
    /// </summary>
    public ContentState Content { get; set; }
    public string ContentError { get; set; } = "";

    /// <summary>Хэшируется только то, что есть с обеих сторон и не папка.</summary>
    public bool Hashable => Left.Exists && Right.Exists && !Left.IsDir && !Right.IsDir;
    /// <summary>
    /// A Same kind counts as a match until hashing says otherwise, so an unhashed pair with equal
    /// time and size still matches. A Failed kind is neither a match nor a difference, but Problem
    /// counts it.
    /// </summary>
    public bool Matches => Kind == DiffKind.Same && Content is ContentState.NotChecked or ContentState.Same;
    /// <summary>Попало в расхождения: различается.</summary>
    public bool Differs => Kind is not (DiffKind.Same or DiffKind.Failed)
        || Content == ContentState.Differs;
    /// <summary>Попало в отчёт: различается или не прочиталось.</summary>
    public bool Problem => Differs || Kind == DiffKind.Failed || Content == ContentState.Failed;

    /// <summary>Слева есть то, чего нет справа, или слева новее либо иначе.</summary>
    public bool MarkLeft => Left.Exists && (Kind is DiffKind.OnlyLeft or DiffKind.LeftNewer
        or DiffKind.SizeDiffers or DiffKind.TypeDiffers || (Kind == DiffKind.Same && Content == ContentState.Differs));
    /// <summary>
    /// This mirrors MarkLeft: size, type and content differences mark every side that exists, while
    /// a newer or one-sided kind marks only its own side.
    /// </summary>
    public bool MarkRight => Right.Exists && (Kind is DiffKind.OnlyRight or DiffKind.RightNewer
        or DiffKind.SizeDiffers or DiffKind.TypeDiffers || (Kind == DiffKind.Same && Content == ContentState.Differs));
}

public sealed class DiffResult
{
    public List<DiffEntry> Entries { get; } = new();
    /// <summary>
    /// This counts only file pairs present on both sides, not the files inside one-sided folders.
    /// </summary>
    public int FilesSeen { get; set; }
}

/// <summary>
/// Сравнение двух деревьев папок.
/// </summary>
public static class DiffTree
{
    /// <summary>Время считается одним, если расходится не больше чем на две секунды.</summary>
    static readonly TimeSpan Slack = TimeSpan.FromSeconds(2);

    /// <param name="scope">Корневые имена, которые смотреть; пусто — вся верхушка целиком.</param>
    public static DiffResult Build(string left, string right, IReadOnlyCollection<string>? scope,
        System.Threading.CancellationToken cancel, Action<int>? progress = null)
    {
        var r = new DiffResult();
        // A null select means no filter. The filter applies only when rel is empty, so names below
        // the top level are never filtered.
        var select = scope is { Count: > 0 } ? new HashSet<string>(scope, StringComparer.OrdinalIgnoreCase) : null;
        // в глубину с явным стеком: путь в ntfs терпит 32767 символов, а стек — нет
        var work = new Stack<string>();
        // The empty relative path stands for the two roots themselves; a failure to read them is
        // reported under ".".
        work.Push("");
        while (work.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            var rel = work.Pop();
            var la = Read(Path.Combine(left, rel), out var leftError);
            var ra = Read(Path.Combine(right, rel), out var rightError);
            // If either listing fails, the whole subtree is skipped with one Failed entry. The
            // side that could be read is shown as an existing folder, and when both fail the error
            // names the left side.
            if (la is null || ra is null)
            {
                // не читается — итог сравнения из этой пары не построить.
                r.Entries.Add(new DiffEntry
                {
                    Rel = rel.Length == 0 ? "." : rel,
                    Kind = DiffKind.Failed,
                    Left = la is null ? DiffSide.None : new DiffSide { Exists = true, IsDir = true },
                    Right = ra is null ? DiffSide.None : new DiffSide { Exists = true, IsDir = true },
                    Error = la is null ? Lang.F("слева не читается: {0}", leftError) : Lang.F("справа не читается: {0}", rightError),
                });
                continue;
            }
            // Names from both listings are merged case-insensitively and sorted, so "A.txt" on the
            // left and "a.txt" on the right become one path.
            foreach (var name in la.Keys.Union(ra.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                cancel.ThrowIfCancellationRequested();
                if (rel.Length == 0 && select is not null && !select.Contains(name))
                    continue;
                var child = rel.Length == 0 ? name : Path.Combine(rel, name);
                la.TryGetValue(name, out var l);
                ra.TryGetValue(name, out var rt);
                // ссылки не сравниваются
                if (l is not null && FolderSize.IsLink(l) || rt is not null && FolderSize.IsLink(rt))
                {
                    // When FolderSize.IsLink holds for either side, the entry is marked Failed and
                    // is neither descended into nor compared.
                    r.Entries.Add(new DiffEntry { Rel = child, Kind = DiffKind.Failed, Left = Side(l),
                        Right = Side(rt), Error = Lang.T("ссылка на другую папку — не сравнивается") });
                    continue;
                }
                if (rt is null)
                {
                    // One-sided entries go through Whole, which walks a folder to total its size
                    // and file count.
                    r.Entries.Add(new DiffEntry { Rel = child, Kind = DiffKind.OnlyLeft, Left = Whole(l, cancel), Right = DiffSide.None });
                    continue;
                }
                if (l is null)
                {
                    r.Entries.Add(new DiffEntry { Rel = child, Kind = DiffKind.OnlyRight, Left = DiffSide.None, Right = Whole(rt, cancel) });
                    continue;
                }
                if (l is DirectoryInfo && rt is DirectoryInfo)
                {
                    // Only folders present on both sides are pushed; the order in which the stack
                    // pops them does not matter, because entries are sorted at the end.
                    work.Push(child);
                    continue;
                }
                if ((l is DirectoryInfo) != (rt is DirectoryInfo))
                {
                    r.Entries.Add(new DiffEntry { Rel = child, Kind = DiffKind.TypeDiffers, Left = Whole(l, cancel), Right = Whole(rt, cancel) });
                    continue;
                }
                // Both entries are files at this point, since the folder/folder and mixed cases
                // have already continued.
                var lf = (FileInfo)l;
                var rf = (FileInfo)rt;
                r.FilesSeen++;
                // progress fires every 500 file pairs, and once more after the loop with the final
                // count.
                if (r.FilesSeen % 500 == 0)
                    progress?.Invoke(r.FilesSeen);
                DiffKind kind;
                // Time wins over size: when the times differ by more than two seconds, the newer
                // side is named even if the lengths match. Within the slack, for example 1.5 s
                // apart, equal lengths give Same and unequal lengths give SizeDiffers.
                if ((lf.LastWriteTimeUtc - rf.LastWriteTimeUtc).Duration() > Slack)
                    kind = lf.LastWriteTimeUtc > rf.LastWriteTimeUtc ? DiffKind.LeftNewer : DiffKind.RightNewer;
                else
                    kind = lf.Length == rf.Length ? DiffKind.Same : DiffKind.SizeDiffers;
                r.Entries.Add(new DiffEntry { Rel = child, Kind = kind, Left = Side(lf), Right = Side(rf) });
            }
        }
        progress?.Invoke(r.FilesSeen);
        // Sorting by Rel gives a listing in path order whatever order the stack produced.
        r.Entries.Sort((p, q) => string.Compare(p.Rel, q.Rel, StringComparison.OrdinalIgnoreCase));
        return r;
    }

    static Dictionary<string, FileSystemInfo>? Read(string dir, out string error)
    {
        error = "";
        try
        {
            // With IgnoreInaccessible false, an inaccessible entry throws, so the whole directory
            // is reported as unreadable. AttributesToSkip None keeps hidden and system entries,
            // which the default options would skip.
            var opt = new EnumerationOptions { IgnoreInaccessible = false, RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.None };
            // ToDictionary throws on two names that differ only in case; the throw is caught
            // below, so such a folder counts as unreadable.
            return new DirectoryInfo(dir).EnumerateFileSystemInfos("*", opt)
                .ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// A file side carries its length and local write time; a folder side gets no size here, and
    /// Whole fills that in.
    /// </summary>
    static DiffSide Side(FileSystemInfo? item) => item switch
    {
        null => DiffSide.None,
        FileInfo f => new DiffSide { Exists = true, Size = f.Length, Modified = f.LastWriteTime },
        _ => new DiffSide { Exists = true, IsDir = true, Modified = item.LastWriteTime },
    };

    /// <summary>Папка только с одной стороны: её размер и число файлов.</summary>
    static DiffSide Whole(FileSystemInfo? item, System.Threading.CancellationToken cancel)
    {
        // For anything that is not a folder, this is the same as Side.
        if (item is not DirectoryInfo d)
            return Side(item);
        int files = 0;
        long bytes = 0;
        // Each item yielded by FlatTree.Walk counts as one file and adds its Length to the byte
        // total.
        foreach (var (_, f) in FlatTree.Walk(d.FullName, true, cancel))
        {
            files++;
            bytes += f.Length;
        }
        return new DiffSide { Exists = true, IsDir = true, Size = bytes, Files = files, Modified = d.LastWriteTime };
    }

    /// <summary>Сравнивает содержимое двух файлов одинакового размера по хэшу.
    ///
    /// «Не прочиталось» — отдельный исход, а не «различаются».</summary>
    public static (ContentState Result, string Error) Content(string left, string right, System.Threading.CancellationToken cancel)
    {
        try
        {
            // The lengths are checked again because the files may have changed since Build;
            // different lengths settle Differs without hashing.
            if (new FileInfo(left).Length != new FileInfo(right).Length)
                return (ContentState.Differs, "");
            var a = Verify.Hash(left, cancel);
            var b = Verify.Hash(right, cancel);
            // Equal hashes from Verify.Hash count as the same content, compared byte by byte.
            return (a.AsSpan().SequenceEqual(b) ? ContentState.Same : ContentState.Differs, "");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than returned as Failed, so a stopped run is not
            // mistaken for an unreadable file.
            throw;
        }
        catch (Exception ex)
        {
            return (ContentState.Failed, ex.Message);
        }
    }
}
