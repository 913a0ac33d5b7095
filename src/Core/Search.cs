using System.Diagnostics;

namespace PrivaVo.Core;

/// <summary>Найденный при поиске файл: имя без корня, где лежит, размер и дата правки.</summary>
public sealed record Found(string Rel, string FullPath, long Size, DateTime Modified);

/// <summary>Ход поиска: сколько папок уже пройдено, сколько файлов просмотрено, сколько найдено,
/// в какой папке поиск сейчас. Cut — поиск остановлен, потому что число найденных дошло до потолка.</summary>
public sealed record SearchProgress(int Folders, long Files, int Found, string Folder, bool Done, TimeSpan Elapsed, bool Cut = false);

/// <summary>Поиск файлов под корнем, вынесенный из окна, чтобы его можно было запускать в тестах без окна.
/// <c>limit</c> — потолок числа найденных файлов.</summary>
public static class SearchRun
{
    public const int Batch = 500;

    /// <summary>«Обновить»: для каждой найденной строки заново снять размер и дату правки по её пути.
    /// Пропавшие файлы выпадают, новых не добавляется, порядок остаётся прежним.</summary>
    public static List<Found> Refresh(IEnumerable<Found> found)
    {
        // Each file is checked on its own, and one that throws is dropped like one that vanished.
        List<Found> updated = new();
        foreach (Found f in found)
        {
            try
            {
                FileInfo now = new(f.FullPath);
                if (now.Exists)
                    updated.Add(f with { Size = now.Length, Modified = now.LastWriteTime });
            }
            catch { }
        }
        return updated;
    }

    /// <summary>Сам поиск: обход корня в глубину по своему стеку. Найденное отдаётся пачками через
    /// <paramref name="found"/>, ход поиска — через <paramref name="progress"/>. На <paramref name="limit"/>-м
    /// найденном файле поиск останавливается с пометкой Cut.</summary>
    public static void Run(string root, IReadOnlyList<string> tokens, bool showHidden, CancellationToken cancel, Action<IReadOnlyList<Found>> found, Action<SearchProgress> progress, int limit = 500000)
    {
        var filter = FileFilter.From(MaskText.NormalizeTokens(tokens));

        // Subfolders are walked through the explicit stack, so the enumerator itself must not
        // recurse.
        var opts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = showHidden ? 0 : (FileAttributes.Hidden | FileAttributes.System),
            RecurseSubdirectories = false,
        };

        // Also feeds Elapsed in every progress report and the 150 ms flush timer.
        var clock = Stopwatch.StartNew();
        List<Found> batch = new();
        long lastFlush = 0;
        int folders = 0, total = 0;
        long files = 0;
        string current = root;
        bool finished = false;
        Stack<string> todo = new();
        todo.Push(root);
        try
        {
            while (todo.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                current = todo.Pop();
                folders++;
                List<string> nested = new();
                IEnumerator<FileSystemInfo> e;
                // A folder that cannot be opened still counts in Folders, but it is skipped
                // without stopping the search.
                try { e = new DirectoryInfo(current).EnumerateFileSystemInfos("*", opts).GetEnumerator(); }
                catch { continue; }
                using (e)
                {
                    while (true)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // A failure in the middle of a listing ends only that folder, and what was
                        // read so far is kept. Cancellation is rethrown so it still stops the
                        // whole search.
                        try { if (!e.MoveNext()) break; }
                        catch (OperationCanceledException) { throw; }
                        catch { break; }
                        FileSystemInfo entry = e.Current;
                        // Folders that FolderSize.IsLink reports as links are listed but never
                        // descended into.
                        if (entry is DirectoryInfo sub) { if (!FolderSize.IsLink(sub)) nested.Add(sub.FullName); continue; }
                        if (entry is not FileInfo fi) continue;
                        files++;
                        if (filter == null || filter.Passes(fi.Name, fi.LastWriteTime))
                        {
                            batch.Add(new Found(Path.GetRelativePath(root, fi.FullName), fi.FullName, fi.Length, fi.LastWriteTime));
                            // The match is already in the batch, so the final report includes the
                            // limit-th file. A limit of 1 or less stops on the first match.
                            if (++total >= limit)
                            {
                                // Report with done set marks the run finished, so the finally
                                // block does not report a second time.
                                Report(done: true, cut: true);
                                return;
                            }
                        }
                        // Flushes every 500 matches or every 150 ms, whichever comes first. A
                        // timed flush still sends progress when the batch is empty.
                        if (batch.Count >= Batch || clock.ElapsedMilliseconds - lastFlush >= 150) Report(done: false);
                    }
                }
                // Pushed in reverse so subfolders pop in the order the listing returned them.
                for (int i = nested.Count - 1; i >= 0; i--) todo.Push(nested[i]);
            }
        }
        finally
        {
            // при отмене без накопленных строк итог не показывается
            if (!finished && (batch.Count > 0 || !cancel.IsCancellationRequested))
                Report(!cancel.IsCancellationRequested, cut: false);
        }

        void Report(bool done, bool cut = false)
        {
            if (batch.Count > 0)
            {
                // Sends a copy because the batch list is cleared and reused right after.
                found(batch.ToList());
                batch.Clear();
            }
            progress(new SearchProgress(folders, files, total, current, done, clock.Elapsed, cut));
            // Restarts the 150 ms window from this report.
            lastFlush = clock.ElapsedMilliseconds;
            finished |= done;
        }
    }
}
