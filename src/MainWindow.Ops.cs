/*
 * Menu commands of the main window that act on files: sync, rename, new folder, delete, pack,
 * unpack, search, clipboard copy/paste and drag-and-drop. Most commands follow the same order:
 * guard checks, then a confirmation dialog, then work. The guards cover a running job in _jobs, a
 * panel inside an archive, a panel that is not in a folder, and an empty selection. Long
 * operations are not run here but queued into _jobs as jobs. Rename and new folder touch the file
 * system directly and reload the active panel. The active panel _active is the source, Target is
 * the other panel, and _settings holds pack, unpack and bisync choices that are saved after a
 * dialog is accepted.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

public partial class MainWindow : Window, IReveal
{
    /// <summary>
    /// Runs COPY (Update), MIRROR or BISYNC from the active panel's folder to the other panel's
    /// folder. Every refusal is reported with Say and returns before any job is queued.
    /// </summary>
    private async Task Sync(SyncMode mode)
    {
        if (_jobs.Running) return;
        if (InArchiveSays(_active, "COPY, MIRROR, BISYNC")) return;
        if (Target.InArchive) { Say("соседняя панель стоит внутри архива: копировать в архив нельзя — выйдите из него (Backspace)"); return; }
        if (!_active.InFolder || !Target.InFolder) { Say("обе панели должны стоять в папке, а не на списке дисков"); return; }
        if (_active.Flat) { Say("COPY, MIRROR и BISYNC работают с папками: выйдите из плоского вида (Ctrl+B) или копируйте отмеченное F5"); return; }
        string src = _active.CurrentPath, dst = Target.CurrentPath;
        // Only Update is treated as non-mirroring; Mirror and Bisync both pass true to
        // PathGuard.Problem, so they get the stricter path checks.
        bool mirrors = mode != SyncMode.Update;
        // PathGuard.Problem returns a refusal message or null; a non-null result ends the command
        // here, before any counting or dialog.
        string? refuse = PathGuard.Problem(src, dst, _active.Marked().Select(r => (r.Name, r.IsDir)), mirrors);
        if (refuse != null) { Say(refuse); return; }
        var marked = _active.Marked();
        bool first = false;
        var masks = SourceMasks;
        // Source filter masks are accepted only for Update; with a filter active, Mirror and
        // Bisync stop with a hint to clear it.
        if (masks is not null && mode != SyncMode.Update)
        {
            Say((mode == SyncMode.Mirror ? "MIRROR" : "BISYNC") +
                Lang.T(" работает без фильтра: снимите фильтр (Esc); с масками — F5 или F11 COPY"));
            return;
        }
        if (mode == SyncMode.Update)
        {
            // The dialog lists at most eight marked names; for example, 11 marked rows show eight
            // names plus "и ещё 3". With nothing marked, the whole folder is meant.
            string what = marked.Count > 0
                ? $"ТОЛЬКО ОТМЕЧЕННОЕ ({marked.Count}): " +
                  string.Join(", ", marked.Take(8).Select(r => r.Name)) + (marked.Count > 8 ? $" и ещё {marked.Count - 8}" : "")
                : Lang.T("ВСЁ содержимое папки");
            var lines = new List<string> { "ИСТОЧНИК: " + src, "ПРИЁМНИК: " + dst, "ДОЛИВАЕМ: " + what };
            if (masks is not null) lines.Add(FilterLine());
            lines.Add("");
            lines.Add("Копируется то, чего в приёмнике нет или что там старее. Ничего не удаляется.");
            if (Ops.VerifyHash) lines.Add("BLAKE3: скопированное читается ещё раз и сравнивается с источником.");
            if (Ops.Unbuffered && Ops.UseRobocopy) lines.Add(@"БЕЗ КЭША: robocopy пишет без файлового кэша Windows (/J). Безопасное извлечение устройства по-прежнему нужно.");
            Say("считаю, что поедет…");
            // Counts the files and bytes that would be copied, with the same marks and masks as
            // the real run, so the dialog can show the size before confirming.
            var (n, bytes) = await Ops.CountCopy(src, dst, marked, masks);
            Say("");
            // A negative count gives a null count line, a zero count says the target is already
            // current, and a positive count shows files and formatted size.
            string count = n < 0 ? null!
                : n == 0 ? "ПРИЁМНИК УЖЕ СВЕЖИЙ · копировать нечего"
                : $"БУДЕТ СКОПИРОВАНО: {n} файл. · {Format.Size(bytes)}{(Format.ExactBytes ? " байт" : "")}";
            // Dialog.Ask returning null means the user cancelled, so nothing is queued.
            if (await Dialog.Ask(this, "Долить новое в приёмник?", lines, "COPY", Tone.Run, null, count) is null) return;
        }
        else if (mode == SyncMode.Mirror)
        {
            string what = marked.Count > 0
                ? $"ТОЛЬКО ОТМЕЧЕННОЕ ({marked.Count}): " +
                  string.Join(", ", marked.Take(8).Select(r => r.Name)) + (marked.Count > 8 ? $" и ещё {marked.Count - 8}" : "")
                : Lang.T("ВСЁ содержимое папки");
            // With marks, the warning limits deletion to the marked branches; without marks, it
            // covers everything in the target that is missing from the source.
            string warn = marked.Count > 0
                ? "Внутри этих веток из приёмника удалится всё, чего нет в источнике. Остальное в приёмнике не тронется."
                : "Всё, чего нет в источнике, из приёмника будет удалено.";
            var lines = new List<string> { "ИСТОЧНИК: " + src, "ПРИЁМНИК: " + dst, "РАВНЯЕМ: " + what, "", warn };
            if (Ops.VerifyHash) lines.Add("BLAKE3: скопированное читается ещё раз и сравнивается с источником.");
            if (Ops.Unbuffered && Ops.UseRobocopy) lines.Add(@"БЕЗ КЭША: robocopy пишет без файлового кэша Windows (/J). Безопасное извлечение устройства по-прежнему нужно.");
            Say("считаю, что удалится…");
            int doomed = await Ops.CountMirrorDeletes(src, dst, marked);
            Say("");
            // The count line comes from the delete count. For example, 250 gives the
            // over-two-hundred warning to check the direction, 5 gives a plain count, 0 says
            // nothing will be deleted, and a negative value gives a message without a number.
            string count = doomed > 200 ? $"УДАЛИТСЯ В ПРИЁМНИКЕ: {doomed} — больше двухсот, проверьте направление"
                : doomed > 0 ? $"УДАЛИТСЯ В ПРИЁМНИКЕ: {doomed}"
                : doomed == 0 ? "ТОЧНАЯ КОПИЯ · удалять в приёмнике нечего"
                : "ТОЧНАЯ КОПИЯ · лишнее в приёмнике удаляется";
            if (await Dialog.Ask(this, "Сделать приёмник точной копией источника?", lines,
                                 "SYNC", Tone.Warn, null, count) is null) return;
        }
        else if (mode == SyncMode.Bisync)
        {
            // Bisync only works on a whole folder, so any marks stop it.
            if (marked.Count > 0) { Say("BISYNC работает по папке целиком: снимите отметки или войдите в нужную папку"); return; }
            // The pair key is ordered as "source|target", so the same two folders swapped are a
            // different pair and count as a first run again.
            string pair = src + "|" + dst;
            if (!_settings.BisyncPairs.Contains(pair))
            {
                if (await Dialog.Ask(this, "Эта пара папок синхронизируется впервые",
                        new[] { "ИСТОЧНИК: " + src, "ПРИЁМНИК: " + dst, "",
                                "Первый прогон принимает содержимое источника за верное и приводит приёмник к нему." },
                        "НАЧАТЬ", Tone.Warn) is null) return;
                // An unknown pair needs explicit consent, because the first run treats the source
                // as correct and brings the target into line with it; first is handed to Ops.Sync.
                first = true;
            }
        }
        string? clash = PathGuard.Problem(src, dst, marked.Select(r => (r.Name, r.IsDir)), mirrors);
        if (clash != null) { Say(clash); return; }
        try
        {
            // Ops.Sync builds the job list; an exception from it is shown in the "Не запустилось"
            // dialog instead of being thrown.
            var jobs = Ops.Sync(mode, src, dst, marked, first, masks);
            if (first && jobs.Count > 0)
            {
                string startedPair = src + "|" + dst;
                // Only the first job gets the callback, and the pair is added only if not already
                // recorded, so repeated successes do not duplicate it.
                jobs[0].OnSuccess = () =>
                {   // рекорд записываем только когда батник точно встал, не перед проверкой безопасности
                    if (!_settings.BisyncPairs.Contains(startedPair)) _settings.BisyncPairs.Add(startedPair);
                    _settings.Save();
                };
            }
            _jobs.Enqueue(jobs);
        }
        catch (Exception ex) { await Dialog.Ask(this, "Не запустилось", new[] { ex.Message }, "ПОНЯТНО", Tone.Warn); }
    }

    /// <summary>
    /// Renames the first selected row in place. The row name may hold a subfolder part, which is
    /// kept; only the last segment changes.
    /// </summary>
    private async Task Rename()
    {
        if (InArchiveSays(_active, "F2")) return;
        var item = _active.Selection().FirstOrDefault();
        if (item is null || !_active.InFolder) { Say("нечего переименовывать"); return; }
        string old = Path.GetFileName(item.Name);
        string? next = await Dialog.Ask(this, "Новое имя", new[] { "ЧТО: " + item.Name },
            "ПЕРЕИМЕНОВАТЬ", Tone.Plain, old);
        // An empty, whitespace-only or unchanged name ends the command without a message.
        if (string.IsNullOrWhiteSpace(next) || next == old) return;
        // Names containing a separator are refused, so a rename can never move the item into
        // another folder.
        if (next.IndexOfAny(new[] { '\\', '/' }) >= 0) { Say("в новом имени не должно быть \\ и /: переименование не переносит"); return; }
        string from = Path.Combine(_active.CurrentPath, item.Name);
        string to = Path.Combine(Path.GetDirectoryName(from)!, next);
        // Example: for item "sub/a.txt" renamed to "b.txt", the path becomes "sub/b.txt", which is
        // the row to land on after the reload.
        string back = Path.Combine(Path.GetDirectoryName(item.Name) ?? "", next);   // откуда ставить курсор после перепочитки
        try
        {
            // The comparison ignores case, so it also matches a case-only rename on a
            // case-sensitive file system. Where the other-case name is an entry of its own there,
            // the second hop fails and the item goes back to its old name.
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            {   // на регистронезависимой ФС «Отчёт» → «отчёт» встаёт в тот же путь: через временное имя
                // The hop name is the target plus ".rename-" and the first six hex digits of a new
                // GUID, so it differs from both the old and the new name.
                string hop = to + ".rename-" + Guid.NewGuid().ToString("N")[..6];
                Move(item.IsDir, from, hop);
                // If the second move fails, the item is moved from the hop back to its old path
                // and the error is rethrown to the dialog below.
                try { Move(item.IsDir, hop, to); }
                catch { Move(item.IsDir, hop, from); throw; }
            }
            else Move(item.IsDir, from, to);
            _active.ReloadNow(back);
        }
        catch (Exception ex) { await Dialog.Ask(this, "Не переименовалось", new[] { ex.Message }, "ПОНЯТНО", Tone.Warn); }
    }

    /// <summary>
    /// Chooses the directory or file move by the row kind; File.Move in this form throws when the
    /// destination already exists rather than overwriting it.
    /// </summary>
    private static void Move(bool dir, string from, string to)
    {
        if (dir) Directory.Move(from, to);
        else File.Move(from, to);
    }

    /// <summary>
    /// Creates a folder in the active panel's folder and reloads the panel with the new name as the
    /// row to land on.
    /// </summary>
    private async Task Mkdir()
    {
        if (InArchiveSays(_active, "F7")) return;
        if (!_active.InFolder) { Say("панель должна стоять в папке"); return; }
        string? name = await Dialog.Ask(this, "Имя новой папки", new[] { "ГДЕ: " + _active.CurrentPath },
            "СОЗДАТЬ", Tone.Plain, Lang.T("Новая папка"));
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            // Directory.CreateDirectory also creates any missing intermediate folders and does not
            // fail if the folder exists, so a name such as "a/b" makes two levels.
            Directory.CreateDirectory(Path.Combine(_active.CurrentPath, name));
            _active.ReloadNow(name);
        }
        catch (Exception ex) { await Dialog.Ask(this, "Папка не создалась", new[] { ex.Message }, "ПОНЯТНО", Tone.Warn); }
    }

    /// <summary>
    /// Deletes the selection, to the Windows recycle bin unless permanent is set or the platform is
    /// not Windows.
    /// </summary>
    private async Task Delete(bool permanent = false, bool windowsUi = false)
    {
        if (_jobs.Running) return;
        if (InArchiveSays(_active, permanent ? "Shift+Del" : "F8")) return;
        var items = _active.Selection();
        if (items.Count == 0 || !_active.InFolder) { Say("нечего удалять"); return; }
        bool bin = OperatingSystem.IsWindows() && !permanent;
        string what = items.Count == 1 ? "«" + items[0].Name + "»" : Lang.F("объектов: {0}", items.Count);
        var lines = new List<string> { "ГДЕ: " + _active.CurrentPath, "" };
        if (items.Count > 1)
        {
            // Multi-item confirmations list up to eight names, with folders marked by a trailing
            // separator; for example, 11 items give eight lines and "… и ещё 3".
            lines.AddRange(items.Take(8).Select(r => "· " + r.Name + (r.IsDir ? Path.DirectorySeparatorChar.ToString() : "")));
            if (items.Count > 8) lines.Add(Lang.F("… и ещё {0}", items.Count - 8));
            lines.Add("");
        }
        lines.Add(permanent ? "Мимо корзины — вернуть будет нельзя."
                            : bin ? "Уйдёт в корзину Windows — оттуда можно вернуть." :
                            "Корзины здесь нет — восстановить будет нечем.");
        if (await Dialog.Ask(this, Lang.F(permanent ? "Удалить насовсем {0}?" : "Удалить {0}?", what),
                lines, permanent ? "УДАЛИТЬ НАСОВСЕМ" : "УДАЛИТЬ", Tone.Danger,
                extraLabel: permanent ? "МИМО КОРЗИНЫ" : null) is null || _jobs.Running) return;
        _jobs.Enqueue(new[] { bin ? Deleter.ToBin(_active.CurrentPath, items, Hwnd, windowsUi) : Deleter.Erase(_active.CurrentPath, items) });
    }

    /// <summary>
    /// Packs the selected rows into archives through PeaZip's 7-Zip, writing to the other panel's
    /// folder or, failing that, to the source folder.
    /// </summary>
    private async Task Pack()
    {
        if (_jobs.Running) return;
        if (InArchiveSays(_active, "ALT+F5")) return;
        if (!_active.InFolder) { Say("панель должна стоять в папке"); return; }
        // The parent-folder row and drive rows are never packed.
        var names = _active.Selection().Where(r => !r.IsUp && !r.IsDrive).Select(r => r.Name).ToList();
        if (names.Count == 0) { Say("нечего упаковывать"); return; }
        if (Archiver.SevenZip is null)
        { Say("PeaZip не найден: SETTINGS · АРХИВАТОР · СКАЧАТЬ PEAZIP"); return; }
        string from = _active.CurrentPath;
        string to = Target.InFolder ? Target.CurrentPath : from;
        if (!await PackDialog.Ask(this, from, names, to, _settings.Pack)) { Say("отменено"); return; }
        // Dialog choices are saved as soon as the dialog is accepted, even if the check below then
        // refuses to run.
        _settings.Save();
        if (_settings.Pack.DeleteSource)
        {
            // When sources are deleted after packing, the command is refused if the output folder
            // lies inside any selected folder, since that folder would be deleted along with the
            // new archives.
            string? swallowed = names.Select(n => Path.Combine(from, n))
                .FirstOrDefault(p => Directory.Exists(p) && PathGuard.Inside(to, p));
            if (swallowed != null)
            { Say(Lang.F("архивы легли бы внутрь {0}, а он удаляется после упаковки: выберите другое место или снимите «удалить исходники»", swallowed)); return; }
        }
        _jobs.Enqueue(new[] { Archiver.PackJob(from, names, to, _settings.Pack.Copy()) });
    }

    /// <summary>
    /// Opens the search window, or brings back the one already open and points it at the current
    /// scope. The scope is the active panel's folder, else the other panel's folder, else an empty
    /// string.
    /// </summary>
    private Task OpenSearch()
    {
        string scope = _active.InFolder ? _active.CurrentPath : Target.InFolder ? Target.CurrentPath : "";
        if (_search is not null)
        {
            _search.Retarget(scope);
            if (_search.WindowState == WindowState.Minimized) _search.WindowState = WindowState.Normal;
            _search.Activate();
            return Task.CompletedTask;
        }
        try
        {
            // PanelFolder is a delegate, so the search window reads the active panel's folder at
            // the moment it asks, not at creation time.
            _search = new SearchWindow(_settings, base.Icon, scope, _library, LoadPalette(), _lastSearch.Copy())
            {
                PanelFolder = () => _active.InFolder ? _active.CurrentPath : "",
            };
            _search.Feed += SearchIntoPanel;
            _search.GoTo += ShowFound;
            // Clearing _search on close makes the next call build a fresh window instead of
            // reusing a closed one.
            _search.Closed += (_, _) => _search = null;
            _search.Show();   // не ShowDialog: можно вернуться в окно и взять папку с другой строки
        }
        catch (Exception ex) { Dialog.Ask(this, "Поиск не открылся", new[] { ex.Message }, "ПОНЯТНО", Tone.Warn); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads search results into the active panel, navigating to the search root first if the panel
    /// is elsewhere.
    /// </summary>
    private void SearchIntoPanel(string root, SearchQuery query, IReadOnlyList<Found> found)
    {
        if (_jobs.Running) { Say("идёт операция — найденное встанет в панель после неё"); return; }
        if (_section != "") ToggleSection(_section);
        // Group ids map to masks for the query tokens and to titles for its caption; ToDictionary
        // throws if two groups share an id.
        var byId = _library.Families.SelectMany(f => f.Groups).ToDictionary(g => g.Id, g => g.Masks);
        var titles = _library.Families.SelectMany(f => f.Groups).ToDictionary(g => g.Id, g => g.Title);
        _lastSearch = query;
        if (!SamePath(_active.CurrentPath, root)) _active.Navigate(root);
        // An id with no known group is shown as the raw id in the title.
        _active.StartSearch(query.Title(id => titles.TryGetValue(id, out var n) ? n : id),
                            query.Tokens(byId), found);
        Reveal();
        _active.FocusList();
    }

    /// <summary>
    /// Jumps to one found file: opens its folder and passes the file name so that row can be
    /// selected.
    /// </summary>
    private void ShowFound(string full)
    {
        if (_section != "") ToggleSection(_section);
        string? dir = Path.GetDirectoryName(full);
        // If the folder is gone, or the path has no parent, the message shows the folder or the
        // full path instead.
        if (dir is null || !Directory.Exists(dir)) { Say(Lang.F("папки больше нет: {0}", dir ?? full)); return; }
        _active.Navigate(dir, Path.GetFileName(full));
        Reveal();
        _active.FocusList();
    }

    /// <summary>
    /// Unpacks the selected archive files; folders and names not recognised as archives are
    /// skipped. Their number goes to the dialog; for example, 5 selected rows with 3 archives
    /// report 2 skipped.
    /// </summary>
    private async Task Unpack()
    {
        if (_jobs.Running) return;
        if (InArchiveSays(_active, "ALT+F9")) return;
        if (!_active.InFolder) { Say("панель должна стоять в папке"); return; }
        var chosen = _active.Selection().Where(r => !r.IsUp && !r.IsDrive).ToList();
        var archives = chosen.Where(r => !r.IsDir && Archiver.IsArchive(r.Name))
                             .Select(r => Path.Combine(_active.CurrentPath, r.Name)).ToList();
        if (archives.Count == 0) { Say("среди отмеченного нет архивов"); return; }
        if (Archiver.SevenZip is null)
        { Say("PeaZip не найден: SETTINGS · АРХИВАТОР · СКАЧАТЬ PEAZIP"); return; }
        // With the other panel not in a folder, null is passed as the alternative destination.
        string? other = Target.InFolder ? Target.CurrentPath : null;
        if (!await UnpackDialog.Ask(this, archives, _active.CurrentPath, other, chosen.Count - archives.Count, _settings.Unpack))
        { Say("отменено"); return; }
        _settings.Save();
        _jobs.Enqueue(new[] { Archiver.UnpackJob(archives, other, _settings.Unpack.Copy()) });
    }

    /// <summary>
    /// Native window handle for clipboard and recycle-bin calls; 0 when no platform handle is
    /// available.
    /// </summary>
    private nint Hwnd => TryGetPlatformHandle()?.Handle ?? 0;

    /// <summary>
    /// Puts the selected rows' full paths on the system clipboard as files, marked as cut or copy.
    /// </summary>
    private void CopyFilesToClipboard(bool cut)
    {
        if (InArchiveSays(_active, cut ? "Ctrl+X" : "Ctrl+C")) return;
        var items = _active.InFolder ? _active.Selection() : Array.Empty<FileRow>();
        if (items.Count == 0) { Say("в активной панели ничего не отмечено"); return; }
        // Trailing separators are removed so folder paths are stored in the same form as file
        // paths.
        var paths = items.Select(r => Path.TrimEndingDirectorySeparator(r.FullPath)).ToList();
        if (!FileClipboard.Put(Hwnd, paths, cut))
        { Say("буфер обмена занят другой программой — попробуйте ещё раз"); return; }
        Say(Lang.F(cut
            ? "вырезано в буфер: {0} — вставить Ctrl+V здесь или в Проводнике"
            : "скопировано в буфер: {0} — вставить Ctrl+V здесь или в Проводнике", paths.Count));
    }

    /// <summary>
    /// Pastes files from the clipboard into the active panel's folder, silently dropping clipboard
    /// paths that no longer exist.
    /// </summary>
    private async Task PasteFiles()
    {
        if (_jobs.Running) return;
        if (InArchiveSays(_active, "Ctrl+V")) return;
        if (!_active.InFolder) { Say("вставлять — в папку, а не на список дисков"); return; }
        var (whole, cut) = FileClipboard.Get(Hwnd);
        var sources = whole
            .Select(Path.TrimEndingDirectorySeparator)
            .Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (sources.Count == 0) { Say("в буфере обмена нет файлов"); return; }
        var twins = FileClipboard.Clashes(sources);   // две ветки одного дерева в одну папку — отказ ДО первой записи
        if (twins is { Count: > 0 })
        {
            Say(Lang.F("в буфере несколько объектов с одним именем: {0} — вставка не начата, они легли бы друг на друга. " +
                       "Из плоского вида копируйте F5 или F6: они сохраняют подпапки", string.Join(", ", twins.Take(5))));
            return;
        }
        // The clipboard is cleared only after a cut paste whose PasteInto returned true; a failed
        // or cancelled paste leaves it in place.
        if (await PasteInto(_active, sources, cut, false) && cut)
            FileClipboard.Clear(Hwnd);   // вырезанное лежит ровно один раз — вдруг его захотят вставить снова
    }

    /// <summary>
    /// Handles files dropped on a panel: the panel becomes active first, and the same name-clash
    /// check as paste runs before anything is written.
    /// </summary>
    private async Task DropFiles(FilePanel panel, IReadOnlyList<string> dropped, bool move)
    {
        if (_jobs.Running) { Say("идёт операция — перетащите, когда она закончится"); return; }
        SetActive(panel);
        var sources = dropped.Select(Path.TrimEndingDirectorySeparator)
            .Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (sources.Count == 0) { Say("перетащены не файлы"); return; }
        var twins = FileClipboard.Clashes(sources);
        if (twins is { Count: > 0 })
        {
            Say(Lang.F("среди перетащенного несколько объектов с одним именем: {0} — копирование не начато, " +
                       "они легли бы друг на друга", string.Join(", ", twins.Take(5))));
            return;
        }
        // Unlike clipboard paste, a drop asks for confirmation, and move selects moving instead of
        // copying.
        await PasteInto(panel, sources, move, confirm: true);
    }
}
