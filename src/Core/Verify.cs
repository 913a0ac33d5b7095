/*
 * Confirms that copied files match their sources with BLAKE3 hashes, optionally deletes the
 * sources, and then removes emptied folders. Tree lists source/target pairs under a path. Plan
 * keeps only the pairs whose target is missing or differs in size or time. Run checks each given
 * pair in order: target presence, length, both hashes in parallel, then NTFS alternate streams.
 * Hash reads through an aligned native buffer and opens files without the OS cache on Windows when
 * the open allows it.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Blake3;
using Microsoft.Win32.SafeHandles;

namespace PrivaVo.Core;

public static class Verify
{
    /// <summary>
    /// Size is the source length at listing time; Run uses it to weight progress.
    /// </summary>
    public readonly record struct Pair(string Src, string Dst, long Size);
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes, a multiple of Align, so every read length stays aligned.
    /// </summary>
    const int Chunk = 4 << 20;

    // Выравнивание буфера для чтения без кеша: 4096 подходит и для 512-байтных секторов, и для Advanced Format.
    const int Align = 4096;

    /// <summary>
    /// Extra FileOptions bit with no name in the .NET enum; it is only requested on Windows.
    /// </summary>
    const FileOptions NoBuffering = (FileOptions)0x2000_0000;

    /// <summary>
    /// Sequential Unicode layout with a 64-bit size and a fixed 296-character name buffer, filled
    /// by the stream enumeration calls below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StreamData
    {
        public long Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
        public string Name;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstStreamW(string path, int level, out StreamData data, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextStreamW(nint handle, out StreamData data);

    [DllImport("kernel32.dll")]
    private static extern bool FindClose(nint handle);
    /// <summary>
    /// A directory is walked with an explicit stack. Folders that throw while listing are skipped
    /// silently, and masks filter only files, never folders.
    /// </summary>
    public static List<Pair> Tree(string src, string dst, IReadOnlyList<string>? masks)
    {
        var list = new List<Pair>();
        // When src is a file, dst is taken as the target file path itself.
        if (File.Exists(src)) { list.Add(new(src, dst, new FileInfo(src).Length)); return list; }
        // Ссылочную точку не переходим — обход не зациклится и не уйдёт за границу присланного.
        if (IsLink(src)) return list;
        var f = FileFilter.From(masks);
        var stack = new Stack<string>([src]);
        while (stack.Count > 0)
        {
            try
            {
                foreach (var e in new DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos())
                {
                    if (e is DirectoryInfo d) { if (!d.Attributes.HasFlag(FileAttributes.ReparsePoint)) stack.Push(d.FullName); }
                    else if (e is FileInfo fi && (f is null || f.Passes(fi.Name, fi.LastWriteTime)))
                        list.Add(new(fi.FullName, Path.Combine(dst, Path.GetRelativePath(src, fi.FullName)), fi.Length));
                }
            }
            catch { }
        }
        return list;
    }
    // В слепок попадают только файлы, которые будут переданы: новые или отличающиеся от копии.
    public static List<Pair> Plan(SyncMode mode, string src, string dst, IReadOnlyList<(string Name, bool Dir)> marked, IReadOnlyList<string>? masks)
    {
        var all = new List<Pair>();
        // An empty selection means the whole source tree. Marked folders are filtered by masks;
        // marked files are always included.
        if (marked.Count == 0) all.AddRange(Tree(src, dst, masks));
        foreach (var (n, d) in marked)
            all.AddRange(d ? Tree(Path.Combine(src, n), Path.Combine(dst, n), masks) : Tree(Path.Combine(src, n), Path.Combine(dst, n), null));

        // With a source written at 10:00 and a copy at 10:05, Update mode skips the pair (diff is
        // negative), while any other mode keeps it because the times differ. Any error keeps the
        // pair.
        return [.. all.Where(p =>
        {
            try
            {
                var t = new FileInfo(p.Dst);
                if (!t.Exists) return true;
                var diff = File.GetLastWriteTimeUtc(p.Src) - t.LastWriteTimeUtc;
                if (mode == SyncMode.Update && diff < TimeSpan.Zero) return false;
                return t.Length != p.Size || diff != TimeSpan.Zero;
            }
            catch { return true; }
        })];
    }
    /// <summary>
    /// Returns one "problem: source" message for each failed pair. Progress reports the file name,
    /// the percent and the bytes done before each file, then 100 at the end.
    /// </summary>
    public static List<string> Run(IReadOnlyList<Pair> pairs, bool deleteSource, IReadOnlyList<string> pruneRoots, Action<string, double, long> progress, CancellationToken cancel)
    {
        var bad = new List<string>();
        // The floor of 1 keeps an empty list from dividing by zero.
        long total = Math.Max(1, pairs.Sum(p => p.Size)), done = 0;
        for (int i = 0; i < pairs.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var (src, dst, size) = pairs[i];
            progress(Path.GetFileName(src), done * 100.0 / total, done);
            string? problem = null;
            try
            {
                if (!File.Exists(dst)) problem = "нет копии";
                else if (new FileInfo(dst).Length != new FileInfo(src).Length) problem = "другой размер";
                else
                {
                    // Both files are hashed at the same time on pool threads; WaitAll also
                    // observes the token.
                    var a = Task.Run(() => Hash(src, cancel));
                    var b = Task.Run(() => Hash(dst, cancel));
                    Task.WaitAll([a, b], cancel);
                    if (!a.Result.AsSpan().SequenceEqual(b.Result)) problem = "BLAKE3 не совпал";
                    else problem = StreamsProblem(src, dst, cancel);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException) { throw ex.InnerException; }
            catch (Exception ex) { problem = ex.InnerException is { } inner ? inner.Message : ex.Message; }

            // Источник удаляем только после полного совпадения копии.
            if (problem is null && deleteSource)
                try { File.SetAttributes(src, FileAttributes.Normal); File.Delete(src); }
                catch (Exception ex) { problem = "копия верна, источник не удалился: " + ex.Message; }

            if (problem is not null) { bad.Add(problem + ": " + src); JobRunner.Log($"[BLAKE3] {problem}: {src} -> {dst}"); }
            // done advances by the planned size even for failed pairs, so progress counts pairs
            // handled.
            done += size;
        }
        // Удаляются только файлы — опустевшие папки убираем после них.
        if (deleteSource)
            foreach (var root in pruneRoots) Prune(root);
        progress("", 100, done);
        return bad;
    }

    // Убираются только пустые папки: в слепок входят только файлы, а непустые папки остаются как есть.
    static void Prune(string root)
    {
        // Missing roots and links are left alone; the root itself is removed only if it ends up
        // empty.
        if (!Directory.Exists(root) || IsLink(root)) return;
        try
        {
            PruneInside(root);
            if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
        }
        catch { }
    }

    /// <summary>
    /// Depth-first, with children first, so a chain of empty folders collapses in one pass. Link
    /// folders are neither entered nor deleted, and an error in one branch does not stop its
    /// siblings.
    /// </summary>
    static void PruneInside(string dir)
    {
        foreach (var d in new DirectoryInfo(dir).EnumerateDirectories())
        {
            if (d.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            try
            {
                PruneInside(d.FullName);
                if (!d.EnumerateFileSystemInfos().Any()) d.Delete();
            }
            catch { }
        }
    }

    static bool IsLink(string path)
    {
        // An error counts as a link, so an unreadable path is neither walked nor pruned.
        try { return Directory.Exists(path) && new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint); }
        catch { return true; }
    }
    /// <summary>
    /// Returns stream names with their sizes, compared case-insensitively. The map is empty off
    /// Windows or when FindFirstStreamW returns -1.
    /// </summary>
    static Dictionary<string, long> Streams(string path)
    {
        var names = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return names;
        var h = FindFirstStreamW(path, 0, out var d, 0);
        if (h == new nint(-1)) return names;
        try
        {
            do
            {
                // Поток основных данных — это сам файл, от него передача не отказывается и он лежит в слепке отдельно.
                if (!string.Equals(d.Name, "::$DATA", StringComparison.OrdinalIgnoreCase)) names[d.Name] = d.Size;
            } while (FindNextStreamW(h, out d));
        }
        finally { FindClose(h); }
        return names;
    }

    /// <summary>
    /// Only the source's streams are checked, so extra streams in the copy pass. The first mismatch
    /// found is returned.
    /// </summary>
    static string? StreamsProblem(string src, string dst, CancellationToken cancel)
    {
        var ss = Streams(src);
        if (ss.Count == 0) return null;
        var sd = Streams(dst);
        foreach (var (name, size) in ss)
        {
            // Метка приходит как «Zone.Identifier:$DATA», а читается при открытии без суффикса.
            var shown = name.EndsWith(":$DATA", StringComparison.OrdinalIgnoreCase) ? name[..^6] : name;
            if (!sd.TryGetValue(name, out var s)) return Lang.F("в копии нет потока NTFS {0}", shown);
            if (s != size) return Lang.F("поток NTFS {0} другого размера", shown);
            if (!Hash(src + shown, cancel).AsSpan().SequenceEqual(Hash(dst + shown, cancel)))
                return Lang.F("поток NTFS {0}: BLAKE3 не совпал", shown);
        }
        return null;
    }

    /// <summary>
    /// On Windows the unbuffered open is tried first and retried with normal caching if it throws.
    /// Chunks are read at growing offsets into one 4 MiB buffer and fed to the hasher, and the
    /// digest comes back as a new array.
    /// </summary>
    internal static unsafe byte[] Hash(string path, CancellationToken cancel)
    {
        var win = OperatingSystem.IsWindows();
        SafeFileHandle h;
        try
        {
            h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                win ? FileOptions.SequentialScan | NoBuffering : FileOptions.SequentialScan);
        }
        catch when (win)
        {
            // Сетевые протоколы без запрошенных гарантий отказываются — открываем обычным путём.
            win = false;
            h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                FileOptions.SequentialScan);
        }
        // NativeMemory вместо ArrayPool: тот возвращает сегмент в границе 16 байт, и NoBuffering отказывает (ERROR_INVALID_PARAMETER).
        var buf = (byte*)NativeMemory.AlignedAlloc(Chunk, Align);
        try
        {
            using (h)
            using (var hasher = Blake3.Hasher.New())
            {
                long pos = 0;
                int read;
                do
                {
                    cancel.ThrowIfCancellationRequested();
                    read = RandomAccess.Read(h, new Span<byte>(buf, Chunk), pos);
                    if (read <= 0) break;
                    hasher.Update(new ReadOnlySpan<byte>(buf, read));
                    pos += read;
                } while (read >= Chunk);
                return hasher.Finalize().AsSpan().ToArray();
            }
        }
        finally
        {
            // The buffer is freed even on cancellation or a read error; the handle is disposed by
            // the using block.
            NativeMemory.AlignedFree(buf);
        }
    }
}
