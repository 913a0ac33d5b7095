/*
 * Builds background jobs that delete a folder's selected entries, either into the recycle bin or
 * permanently. Both methods turn the rows into full paths when the job is built, so the list is
 * fixed before Work runs. Work reports progress through report and returns human-readable issues,
 * which are empty when everything went well. ToBin hands the whole list to RecycleBin.SendMany and
 * turns the resulting BinResult into log lines and issues. Erase first counts entries so it can
 * compute percentages, then erases one target at a time.
 */
namespace PrivaVo.Core;

/// <summary>Итоги прогона по папке.</summary>
public sealed class BinResult
{
    public List<string> Recycled { get; } = new();
    public List<string> PastBin { get; } = new(); // корзина не приняла — удалено насовсем
    public List<string> NoRoom { get; } = new();  // не тронуты: одного файла в корзину не хватит
    public List<string> Failed { get; } = new();
    public bool Cancelled { get; set; }
}

/// <summary>
/// Два пути: в корзину и насовсем.
/// </summary>
public static class Deleter
{
    /// <summary>
    /// The title shows the single name when there is one item, and otherwise the count formatted by
    /// Lang.F.
    /// </summary>
    static string Head(string verb, IReadOnlyList<FileRow> items)
        => verb + ": " + (items.Count == 1 ? items[0].Name : Lang.F("объектов {0}", items.Count));

    /// <summary>
    /// В корзину. Только верхний уровень: папка уходит туда целиком.
    /// </summary>
    public static Job ToBin(string folder, IReadOnlyList<FileRow> items, IntPtr owner, bool windowsUi = false)
    {
        var paths = items.Select(r => Path.Combine(folder, r.Name)).ToList();
        return new Job
        {
            Title = Head("В КОРЗИНУ", items),
            Work = (report, cancel) =>
            {
                // The percentage from SendMany is passed through unchanged; -1 fills report's
                // third argument, as it does in Erase.
                var r = RecycleBin.SendMany(paths, owner,
                    (name, pct) => report(name, pct, -1), cancel, windowsUi: windowsUi);
                foreach (var p in r.Recycled)  JobRunner.Log("[удаление] в корзину: " + p);
                foreach (var p in r.PastBin)   JobRunner.Log("[удаление] корзина не приняла, удалено насовсем: " + p);
                var issues = r.Failed.Select(l => "не удалилось: " + Lang.T(l)).ToList();
                foreach (var p in r.NoRoom)
                    JobRunner.Log("[удаление] не влезает в корзину, не тронуто: " + p);
                // Only the first no-room path is named in the issue; the log above lists all of
                // them.
                if (r.NoRoom.Count > 0)
                    issues.Add(Lang.F("не влезает в корзину Windows и не тронут: {0} — насовсем удаляет Shift+Del", r.NoRoom[0]));
                if (r.PastBin.Count > 0)
                    issues.Add(Lang.F("мимо корзины удалено {0}", r.PastBin.Count));
                if (r.Cancelled)
                    issues.Add("остановлено: ушедшее в корзину — там, остальное на месте");
                return issues;
            },
        };
    }

    /// <summary>
    /// Насовсем: удалённое не возвращается никакой отменой.
    /// Сбой подсчёта не повод падать.
    /// </summary>
    public static Job Erase(string folder, IReadOnlyList<FileRow> items)
    {
        var targets = items.Select(r => (Path.Combine(folder, r.Name), r.IsDir)).ToList();
        return new Job
        {
            Title = Head("НАСОВСЕМ", items),
            Work = (report, cancel) =>
            {
                var issues = new List<string>();
                report("подсчёт", 0, -1);
                int total = 0;
                foreach (var (path, isDir) in targets)
                {
                    // A target whose count fails still adds one, so it carries some weight in the
                    // total and the erase goes ahead. Cancellation while counting returns before
                    // anything is deleted.
                    try { total += Eraser.Count(path, isDir, cancel); }
                    catch (OperationCanceledException)
                    { return new List<string> { "остановлено при подсчёте: ничего не удалено" }; }
                    catch { total++; }
                }
                int done = 0;
                foreach (var (path, isDir) in targets)
                {
                    try
                    {
                        cancel.ThrowIfCancellationRequested();
                        Eraser.Erase(path, isDir, entry =>
                            report(Path.GetFileName(entry), Math.Min(100, ++done * 100.0 / Math.Max(total, 1)), -1), cancel);
                        JobRunner.Log("[удаление] насовсем: " + path);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation stops at the current target: earlier targets are already
                        // gone and later targets are not tried.
                        JobRunner.Log("[удаление] остановлено посреди: " + path);
                        issues.Add("остановлено: удалённое не вернуть, остальное на месте");
                        return issues;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is recorded, and the loop moves on to the next target.
                        issues.Add("не удалилось: " + path + ": " + ex.Message);
                    }
                }
                return issues;
            },
        };
    }
}
