/*
 * Runs F5 copy and F6 move between the two file panels, and F5 extraction when the active panel is
 * inside an archive. Each command checks the state of the panels and the job queue, builds
 * confirmation text with NameList, FilterLine and EngineLines, and asks through Dialog.Ask. After
 * the dialog it re-checks anything that may have changed while it was open, then hands one job to
 * _jobs.Enqueue. Target is the panel opposite _active, and SourceMasks carries the active panel's
 * filter only while that panel is filtered. An exception from building or enqueuing the job is
 * shown in a warning dialog instead of propagating.
 */
using PrivaVo.Core;
using PrivaVo.Views;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivaVo;

public partial class MainWindow
{
    /// <summary>
    /// Any _active that is not LeftPanel maps to LeftPanel, so the target is RightPanel only when
    /// LeftPanel is active.
    /// </summary>
    FilePanel Target => ReferenceEquals(_active, LeftPanel) ? RightPanel : LeftPanel;

    /// Маски источника для операций: только если активная панель отфильтрована.
    IReadOnlyList<string>? SourceMasks => _active.Filtered ? _active.Filter : null;

    /// Фильтр источника текстом для предупреждений: название (если оно есть) поверх маски.
    string FilterLine() => $"ФИЛЬТР: {(string.IsNullOrWhiteSpace(_active.FilterTitle) ? "" : $"{_active.FilterTitle} — ")}только {MaskText.ToText(_active.Filter.Take(8))}{(_active.Filter.Count > 8 ? $" и ещё {_active.Filter.Count - 8}" : "")}";

    /// Список объектов для окна подтверждения: короткий, без раздувания.
    static string NameList(IReadOnlyList<FileRow> items)
    {
        // Takes at most six rows and wraps directory names in brackets, so folders stand out in
        // the list.
        var shown = items.Take(6).Select(r => r.IsDir ? $"[{r.Name}]" : r.Name).ToList();
        // shown.Count is read before Add, so 10 items give six names plus "… и ещё 4".
        if (items.Count > shown.Count) shown.Add($"… и ещё {items.Count - shown.Count}");
        // The two leading spaces indent the list under the "ОБЪЕКТОВ" line in the dialog.
        return "  " + string.Join(", ", shown);
    }

    /// Строки про метод копирования — одинаковые для копирования и переноса.
    static void EngineLines(List<string> lines, bool move)
    {
        // A blank line goes first so the hash note sits apart from the list above; its wording
        // differs for move and copy.
        if (Ops.VerifyHash)
        {
            lines.Add("");
            lines.Add(move ? "BLAKE3: исходный файл удаляется только после того, как копия совпала." : "BLAKE3: после копирования источник и копия читаются ещё раз и сравниваются.");
        }
        // Shown only when both Unbuffered and UseRobocopy are set, because the /J note describes
        // robocopy alone.
        if (Ops.Unbuffered && Ops.UseRobocopy)
            lines.Add("БЕЗ КЭША: robocopy пишет без файлового кэша Windows (/J). Безопасное извлечение устройства по-прежнему нужно.");
        // Left out for move, since the note is about the timestamps that copies get.
        if (Ops.StampNow && !move)
            lines.Add("ВРЕМЯ КОПИЙ: у копий будет время копирования, атрибуты сохранятся (SETTINGS · ВРЕМЯ КОПИЙ).");
    }

    /// Внутри архива F6/F8/F7/Ins не работают: архив открыт только для чтения.
    bool InArchiveSays(FilePanel panel, string what)
    {
        // Returns false when the panel is not in an archive, so the caller carries on; true means
        // the message was shown and the caller must stop.
        if (!panel.InArchive) return false;
        Say(Lang.F("{0}: внутри архива недоступно — архив открыт только для чтения; F5 распаковывает в соседнюю панель", what));
        return true;
    }

    /// Окно пароля архива; wrong — прошлый пароль не подошёл.
    Task<string?> AskArchivePassword(string name, bool wrong) =>
        Dialog.Ask(this, "Пароль архива",
            new[] { "АРХИВ: " + name, "",
                    wrong ? "Этот пароль не подошёл." : "Архив закрыт паролем.",
                    "Пароль нигде не сохраняется: он нужен, пока панель стоит в архиве." },
            "ОТКРЫТЬ", Tone.Plain, "", null, true);

    /// F5 внутри архива: отмеченные записи распаковываются в папку
    /// соседней панели.
    async Task ExtractFromArchive()
    {
        var index = _active.Archive;
        if (index is null) return;
        // rows are only used for display in NameList; items are the archive entries that the
        // extract job works on.
        var rows = _active.Selection();
        var items = _active.ArchiveSelection();
        if (items.Count == 0) { Say("в активной панели ничего не отмечено"); return; }
        // One unsafe entry is enough to refuse extraction from the whole archive, even if that
        // entry is not selected.
        if (index.Unsafe > 0) { Say(Lang.F("в архиве есть записи с небезопасными путями ({0}): распаковка из него отключена", index.Unsafe)); return; }
        if (Target.InArchive) { Say("соседняя панель стоит внутри архива: распаковывать — в папку на диске"); return; }
        if (!Target.InFolder) { Say("соседняя панель должна стоять в папке: в неё распакуется отмеченное"); return; }
        if (Archiver.SevenZip is null) { Say("PeaZip не найден: SETTINGS · АРХИВАТОР · СКАЧАТЬ PEAZIP"); return; }
        var to = Target.CurrentPath;
        var dir = _active.ArchiveDir;
        // Пароль спрашивается до окна подтверждения.
        if (!await _active.ArchivePassword(items)) { Say("распаковка не начата: нужен пароль архива"); return; }
        // Any policy other than "overwrite" or "skip" falls to the rename wording in the switch
        // below.
        var policy = _settings.Unpack.Overwrite;
        var lines = new List<string> { "ИЗ АРХИВА: " + index.File + (dir.Length > 0 ? " › " + dir : ""), "КУДА  : " + to,
            "", $"ОБЪЕКТОВ: {items.Count}", NameList(rows) };
        // Only the selected top-level names are checked in the destination, and at most five of
        // the matches are listed.
        var taken = Ops.AlreadyThere(to, items.Select(i => i.Name));
        if (taken.Count > 0)
        {
            lines.Add(""); lines.Add("В приёмнике уже есть: " + string.Join(", ", taken.Take(5)));
            lines.Add(policy switch
            {
                "overwrite" => "Файлы с совпадающим именем будут заменены распакованными; папки объединятся. Правило — из окна ALT+F9.",
                "skip" => "Файлы с совпадающим именем останутся как есть; папки объединятся. Правило — из окна ALT+F9.",
                _ => "Распакованный файл с совпадающим именем получит новое имя рядом; папки объединятся. Правило — из окна ALT+F9."
            });
        }
        if (await Dialog.Ask(this, "Распаковать из архива?", lines, "РАСПАКОВАТЬ", Tone.Run) is null) { Say("отменено"); return; }
        // Returns silently if another job started while the dialog was open, or if the panel left
        // or changed archive, since dir, items and to were captured for the old one.
        if (_jobs.Running || !ReferenceEquals(_active.Archive, index)) return;
        try { _jobs.Enqueue(Archiver.ExtractJob(index, dir, items, to, policy)); }
        catch (Exception e) { await Dialog.Ask(this, "Не запустилось", new[] { e.Message }, "ПОНЯТНО", Tone.Warn); }
    }

    async Task CopyOrMove(bool move)
    {
        // Returns silently while a job runs, so two copy or move jobs are never queued at once.
        if (_jobs.Running) return;
        // Inside an archive, F5 becomes extraction and F6 is refused.
        if (_active.InArchive) { if (move) Say("F6 внутри архива недоступен: архив открыт только для чтения — F5 распаковывает в соседнюю панель"); else await ExtractFromArchive(); return; }
        if (Target.InArchive) { Say("соседняя панель стоит внутри архива: копировать в архив нельзя — выйдите из него (Backspace)"); return; }
        var selected = _active.Selection();
        if (selected.Count == 0) { Say("в активной панели ничего не отмечено"); return; }
        if (!_active.InFolder || !Target.InFolder) { Say("обе панели должны стоять в папке, а не на списке дисков"); return; }
        var from = _active.CurrentPath;
        var to = Target.CurrentPath;
        // The (name, isDir) pairs go to PathGuard.Problem; a non-null result is the message to
        // show, and null means the operation may go ahead.
        var scope = selected.Select(r => (r.Name, r.IsDir)).ToList();
        string? warn = PathGuard.Problem(from, to, scope, false);
        if (warn is not null) { Say(warn); return; }
        var lines = new List<string> { "ОТКУДА: " + from, "КУДА  : " + to,
            "", $"ОБЪЕКТОВ: {selected.Count}", NameList(selected) };
        // The flat-view note warns that files keep their subfolder paths in the destination.
        if (_active.Flat)
        {
            lines.Add("");
            lines.Add("Плоский вид: файлы лягут в приёмник со своими подпапками.");
        }
        if (SourceMasks is not null)
        {
            lines.Add("");
            lines.Add(FilterLine());
            lines.Add(move ? "Перенесутся только подходящие файлы; остальное останется в источнике."
                           : "Скопируются только подходящие файлы, со структурой папок.");
        }
        if (move) { lines.Add(""); lines.Add("После переноса в источнике этих объектов не останется."); }
        // The wording depends on the engine: robocopy is described as updating names that already
        // exist, the other path as overwriting them.
        var taken = Ops.AlreadyThere(to, selected.Select(r => r.Name));
        if (taken.Count > 0)
        {
            lines.Add(""); lines.Add("В приёмнике уже есть: " + string.Join(", ", taken.Take(5)));
            lines.Add(Ops.UseRobocopy ? "Совпадающие имена будут обновлены." : "Совпадающие имена будут перезаписаны.");
        }
        EngineLines(lines, move);
        if (await Dialog.Ask(this, move ? "Перенести?" : "Скопировать?", lines,
                move ? "ПЕРЕНЕСТИ" : "КОПИРОВАТЬ", move ? Tone.Warn : Tone.Run) is null)
        { Say("отменено"); return; }
        // Пока открыто подтверждение, папки могли измениться: проверка ещё раз.
        string? gone = PathGuard.Problem(from, to, scope, false);
        // This check reuses the from, to and scope captured before the dialog, so it covers
        // exactly the set the user confirmed.
        if (gone is not null) { Say(gone); return; }
        try { _jobs.Enqueue(Ops.CopyItems(from, to, selected, move, SourceMasks)); }
        catch (Exception e) { await Dialog.Ask(this, "Не запустилось", new[] { e.Message }, "ПОНЯТНО", Tone.Warn); }
    }
}
