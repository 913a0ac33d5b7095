using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>
/// Файловая панель — фильтр, отметки, перетаскивание, меню дисков и веса папок.
/// </summary>
public partial class FilePanel
{
    // ── Маска и быстрый фильтр ──

    /// <summary>Вкладка сейчас показывает результаты поиска.</summary>
    public bool Searching => Tab.Search;

    public void ClearFilter()
    {
        // Nothing to clear when there is neither a filter nor a search.
        if (Tab.Filter.Count == 0 && !Tab.Search) return;
        if (Tab.Search)
        {
            // Поиск живёт в этой же вкладке — выйти = вернуться в папку.
            Tab.Search = false;
            Tab.Found = null;
            if (Tab.Flat)
            {
                Tab.Flat = false;
                DropFlat();
                ShowView(); // колонки подпапки назад в папочный набор
            }

            // Marks made on search results do not carry over into the folder.
            Tab.Marked.Clear();
        }

        Tab.Filter = [];
        Tab.FilterTitle = "";
        // Stops any index build for the old filter and forgets the built index, so a later filter
        // starts from scratch.
        _indexCts?.Cancel();
        _index = null;
        _indexing = "";
        Reload(keepScroll: true);
        Changed?.Invoke();
        FilterChanged?.Invoke();
    }

    /// <summary>Оставляет только то, что проходит фильтр вкладки.</summary>
    private List<FileRow> ApplyFilter(List<FileRow> rows)
    {
        FilterChip.IsVisible = Filtered;
        if (!Filtered) return rows;

        // Flat search results are matched by file name and date only; folders get no special
        // handling here, unlike the indexed folder view below.
        if (Tab.Flat) // результаты поиска — готовый список файлов, дерево папок ему не нужно
        {
            var flatFilter = FileFilter.From(Tab.Filter);
            // A row without a modified date is tested as DateTime.MinValue.
            var flat = rows.Where(r => flatFilter.Passes(Path.GetFileName(r.Name), r.Modified ?? DateTime.MinValue)).ToList();
            FilterText.Text = Tab.Search ? $"{Tab.FilterTitle} · {flat.Count} файл."
                                         : $"ФИЛЬТР: {(string.IsNullOrWhiteSpace(Tab.FilterTitle) ? MaskText.ToText(Tab.Filter) : Tab.FilterTitle)} · {flat.Count} файл.";
            return flat;
        }

        var key = FilterIndex.KeyOf(Tab.Path, Tab.Filter);
        // The cached index is reused only if it covers this path and its key ends with the same
        // mask list; otherwise a rebuild starts and folders are hidden until it finishes.
        var here = _index is not null
                   && _index.Covers(Tab.Path)
                   && _index.Key.EndsWith("|" + string.Join(";", Tab.Filter), StringComparison.Ordinal);
        if (!here) StartIndex();
        // A selection asked for while the index is missing is kept and applied by StartIndex once
        // the build completes.
        if (!here && _selectWanted is { Length: > 0 } want) _pendingSelect = want; // выбрать, когда построится
        FilterText.Text = "ФИЛЬТР: " + (string.IsNullOrWhiteSpace(Tab.FilterTitle) ? MaskText.ToText(Tab.Filter) : Tab.FilterTitle)
                          + (here ? $" · {_index!.Files} файл." : " · сканирую…");
        Tip(FilterChip, "Показаны только папки с подходящими файлами и сами эти файлы. Копирование отсюда берёт только их.\n"
                        + MaskText.ToText(Tab.Filter));

        var filter = FileFilter.From(Tab.Filter);
        var result = new List<FileRow>();
        foreach (var row in rows)
        {
            if (row.IsDir)
            {
                // A folder is shown only when the index holds it, which also supplies its size.
                if (here && _index!.Holds(row.FullPath, out var size))
                {
                    row.DirSize = size; // у папки из фильтра всегда виден её вес — сразу, без «посчитать»
                    result.Add(row);
                }
            }
            else if (filter.Passes(row.Name, row.Modified ?? DateTime.MinValue))
                result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Строит в фоне индекс совпадений для текущего фильтра (если он уже не строится).
    /// </summary>
    private void StartIndex()
    {
        var path = Tab.Path;
        var filter = Tab.Filter.ToList();
        var key = FilterIndex.KeyOf(path, filter);
        // The same path and filter already being built: no second build.
        if (_indexing == key) return;

        // Cancels the earlier build before replacing its token source, so only the newest build
        // can finish.
        _indexCts?.Cancel();
        _indexCts = new System.Threading.CancellationTokenSource();
        _indexing = key;
        var ct = _indexCts.Token;

        FilterIndex.BuildAsync(path, filter, seen => Dispatcher.UIThread.Post(() =>
        {
            // Progress from an outdated build is ignored because the key no longer matches.
            if (_indexing == key) FilterText.Text = $"ФИЛЬТР: сканирую… {seen} файлов";
        }), ct).ContinueWith(t =>
        {
            // On cancel or failure the in-progress key is cleared, but only if no newer build has
            // taken it (a newer build of the same key cancelled this one's token), so a later
            // request can start again.
            if (t.IsCanceled || t.IsFaulted) { Dispatcher.UIThread.Post(() => { if (_indexing == key && !ct.IsCancellationRequested) _indexing = ""; }); return; }
            Dispatcher.UIThread.Post(() =>
            {
                if (_indexing != key || ct.IsCancellationRequested) return; // пока считали, ушли в другой фильтр или начали заново
                _indexing = "";
                _index = t.Result;
                // The pending selection is consumed once, so it is not reapplied on the next
                // reload.
                var want = _pendingSelect; _pendingSelect = null;
                Reload(keepScroll: true, select: want);
            });
        });
    }

    /// <summary>ПКМ на строке — меню Проводника (Windows).</summary>
    private void OnRightClick(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Right) return;
        var idx = RowAt(e.GetPosition(List));
        if (idx < 0) return;

        var row = _rows[idx];
        // Right-clicking an unmarked row selects it; on a marked row the menu acts on all marked
        // rows.
        if (!row.Checked) List.SelectedIndex = idx; // ПКМ по невыделенному — как в Проводнике
        e.Handled = true;
        ShowShellMenu(row, List.PointToScreen(e.GetPosition(List)));
    }

    private void ShowShellMenu(FileRow row, PixelPoint screen)
    {
        if (!OperatingSystem.IsWindows() || row.IsUp) return;
        if (InArchive)
        {
            PlainStatus(Lang.F("меню Проводника — для файлов на диске: {0} распакует эти в соседнюю панель", Cmd("Copy")));
            return;
        }

        var paths = row.Checked
            ? _rows.Where(r => r.Checked && !r.IsUp).Select(r => r.FullPath).ToList()
            : [row.FullPath];
        var native = TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle;
        if (native is null) return;

        // The system menu needs the native window handle; without it nothing is shown.
        ShellMenu.Show((nint)native, paths, screen.X, screen.Y);

        // Проводник мог переименовать/перенести/создать — панель показывает актуальную папку
        Reload(keepScroll: true);
    }

    /// <summary>
    /// Индекс строки под точкой списка, или -1.
    /// </summary>
    private int RowAt(Avalonia.Point point)
    {
        foreach (var visual in List.GetVisualsAt(point))
            if ((visual as DataGridRow ?? visual.FindAncestorOfType<DataGridRow>(false))?.DataContext is FileRow row)
                return _rows.IndexOf(row);
        return -1;
    }

    // Отметка всем подряд, перетаскиванием указателя

    /// <summary>
    /// Нажатие ЛКМ: начало перетаскивания файлов (по имени) или лассо-отметки.
    /// </summary>
    private void LassoStart(object? sender, PointerPressedEventArgs e)
    {
        _lassoFrom = _lassoTo = -1;
        _dragPress = null;
        if (!e.GetCurrentPoint(List).Properties.IsLeftButtonPressed) return;
        var at = e.GetPosition(List);
        var began = RowAt(at);

        // ЛКМ по НАЗВАНИЮ на настоящем файле = перетаскивание файлов наружу
        if (began >= 0 && InFolder && _rows[began] is { IsUp: false, IsDrive: false } row && OnNameColumn(at.X))
        {
            _dragPress = e;
            _dragAt = at;
            _dragRow = row;
            return;
        }

        _lassoFrom = began;
        // Snapshot of marks before the sweep; LassoMove treats it as the baseline for rows outside
        // the current range, and LassoEnd drops it.
        _lassoBefore = new HashSet<string>(Tab.Marked, StringComparer.OrdinalIgnoreCase);
        // Начали на уже отмеченной строке — такое лассо снимает отметки
        _lassoUnmarks = began >= 0 && _rows[began] is { IsUp: false, IsDrive: false, Checked: true };
    }

    /// <summary>Попадает ли X в колонку имени.</summary>
    private bool OnNameColumn(double x)
    {
        // Ширины — фактические, по видимым колонкам в порядке показа
        double left = 0;
        foreach (var c in List.Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayIndex))
        {
            left += c.ActualWidth;
            // Compares with the column at index 1 of the collection, not by display order, so it
            // stays the name column after columns are reordered.
            if (x < left) return c == List.Columns[1];
        }

        return false;
    }

    /// <summary>В панель перетащили файлы с рабочего стола или из другой программы — отдаётся на копирование</summary>
    public event Action<FilePanel, IReadOnlyList<string>, bool>? FilesDropped;

    /// <summary>Элементы хранилища для перетаскиваемых строк.</summary>
    private async Task<List<Avalonia.Platform.Storage.IStorageItem>> DragItems(IReadOnlyList<FileRow> rows)
    {
        var items = new List<Avalonia.Platform.Storage.IStorageItem>();
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return items;
        foreach (var row in rows)
        {
            // A row without a full path is rebuilt from the tab path and its name; the trailing
            // separator is trimmed before looking up the storage item.
            var path = Path.TrimEndingDirectorySeparator(row.FullPath != "" ? row.FullPath : Path.Combine(Tab.Path, row.Name));
            Avalonia.Platform.Storage.IStorageItem? item = row.IsDir
                ? await storage.TryGetFolderFromPathAsync(path)
                : await storage.TryGetFileFromPathAsync(path);
            // Items the storage provider cannot resolve are skipped; if none remain, no drag
            // starts.
            if (item is not null) items.Add(item);
        }

        return items;
    }

    /// <summary>Перетаскивание файлов наружу — на рабочий стол, в Проводник или другую программу.</summary>
    private async Task DragOut(PointerPressedEventArgs press, FileRow row)
    {
        var rows = row.Checked ? _rows.Where(r => r.Checked && !r.IsUp && !r.IsDrive).ToList() : [row];
        var items = await DragItems(rows);
        if (items.Count == 0) return;

        var data = new DataTransfer();
        foreach (var item in items) data.Add(DataTransferItem.CreateFile(item));
        // Marks the drag as coming from this panel so CanTake refuses a drop back onto it; the
        // finally block clears it even when the drag throws.
        _dragSource = this;
        try
        {
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy | DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            PlainStatus(Lang.F("перетаскивание не удалось: {0}", ex.Message));
        }
        finally
        {
            _dragSource = null;
        }
    }

    // ═══ Перетаскивание в панель ═══

    /// <summary>Принимается только чужое перетаскивание с файлами и только в папку на диске (своё начинается отсюда, см. <see cref="_dragSource"/>).</summary>
    private bool CanTake(Avalonia.Input.DragEventArgs e)
    {
        // Drops are refused in archives, in search results without a path, and when the folder no
        // longer exists, because InFolder is false there.
        return _dragSource != this && InFolder && e.DataTransfer.Contains(DataFormat.File);
    }

    /// <summary>Shift — перемещение, иначе копия.</summary>
    private void OnDragOver(object? sender, Avalonia.Input.DragEventArgs e)
    {
        e.DragEffects = CanTake(e)
            ? e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? DragDropEffects.Move : DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Отпустили — отдаём файлы наверх вместе с признаком Shift.</summary>
    private void OnDrop(object? sender, Avalonia.Input.DragEventArgs e)
    {
        if (!CanTake(e)) { e.DragEffects = DragDropEffects.None; return; }

        var paths = (e.DataTransfer.TryGetFiles() ?? [])
            .Select(f => f.TryGetLocalPath())
            .OfType<string>().ToList();
        // Shift held at release means move; the flag goes to FilesDropped handlers, which decide
        // what to do with it.
        var move = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
        // Paths without a local file path are dropped above, so a drop of only such items reports
        // a status instead of raising the event.
        if (paths.Count > 0) FilesDropped?.Invoke(this, paths, move);
        else PlainStatus("перетащены не файлы");
    }

    /// <summary>Движение указателя: уход файлами или лассо — отметка всех строк между началом и указателем.</summary>
    private void LassoMove(object? sender, PointerEventArgs e)
    {
        if (_dragPress is { } press && _dragRow is { } dragRow) // тянут за имя — уходим файлами
        {
            if (!e.GetCurrentPoint(List).Properties.IsLeftButtonPressed) { _dragPress = null; return; }
            var at = e.GetPosition(List);
            // Movement under 6 pixels on both axes keeps waiting; only a larger move turns the
            // press on a name into a drag.
            if (Math.Abs(at.X - _dragAt.X) < 6 && Math.Abs(at.Y - _dragAt.Y) < 6) return; // дрожь руки — не перетаскивание

            // Cleared before the drag starts so later moves during the gesture do not start a
            // second DoDragDropAsync.
            _dragPress = null; // дальше DoDragDropAsync сам крутит жест
            _ = DragOut(press, dragRow);
            return;
        }

        if (_lassoFrom < 0 || _lassoBefore is null || !e.GetCurrentPoint(List).Properties.IsLeftButtonPressed) return;
        var now = RowAt(e.GetPosition(List));
        // Skips rows that are off the list, the row already reached, and the press row before the
        // pointer has left it, so a plain click without movement changes no marks.
        if (now < 0 || now == _lassoTo || (now == _lassoFrom && _lassoTo < 0)) return;

        _lassoTo = now;
        var lo = Math.Min(_lassoFrom, now);
        var hi = Math.Max(_lassoFrom, now);
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            if (row.IsUp || row.IsDrive) continue;

            var inside = i >= lo && i <= hi;
            // Снятие: внутри — без отметки, снаружи — как было; отметка: внутри — отмечено, снаружи — как было
            var mark = _lassoUnmarks ? !inside && _lassoBefore.Contains(row.Name) : inside || _lassoBefore.Contains(row.Name);
            row.Checked = mark;
            if (mark) Tab.Marked.Add(row.Name);
            else Tab.Marked.Remove(row.Name);
        }

        UpdateStatus();
    }

    /// <summary>Конец лассо: веса отмеченных папок и выделение на последней строке.</summary>
    private void LassoEnd(object? sender, PointerReleasedEventArgs e)
    {
        _dragPress = null;
        if (_lassoTo >= 0)
        {
            // Sizes are counted only for marked folders without a known size.
            CountMarkedDirs(); // отметили папки — посчитать их веса
            var last = _lassoTo;
            Dispatcher.UIThread.Post(() =>
            {
                // Posted so selection and focus happen after the release is processed; the index
                // is checked again because the list may have shrunk.
                if (last < _rows.Count) List.SelectedIndex = last;
                List.Focus();
                Activated?.Invoke(this);
            });
        }

        _lassoFrom = _lassoTo = -1;
        _lassoBefore = null;
    }

    /// <summary>Ставит отметки на строки с данными именами.</summary>
    public void SetMarks(IEnumerable<string> names)
    {
        Tab.Marked.Clear();
        foreach (var n in names) Tab.Marked.Add(n);
        foreach (var r in _rows) r.Checked = !r.IsUp && !r.IsDrive && Tab.Marked.Contains(r.Name);
        UpdateStatus();
    }

    public void OpenQuickFilter()
    {
        QuickBox.IsVisible = true;
        QuickBox.Focus();
        QuickBox.SelectAll();
    }

    private void CloseQuickFilter()
    {
        QuickBox.Text = "";
        QuickBox.IsVisible = false;
        FocusList();
    }

    /// <summary>Меню дисков у кнопки; буква с клавиатуры сразу переходит на диск.</summary>
    public void OpenDriveMenu()
    {
        var items = new List<object>();
        var sources = Listing.Sources();
        foreach (var source in sources)
        {
            var root = source.Root;
            var item = new MenuItem
            {
                Header = "_" + Lang.T(source.Tip).Replace("_", "__"),
                Icon = MenuIcon(source.Kind == "drive" ? "hard-drive" : source.Kind),
            };
            item.Click += (_, _) =>
            {
                GoDrive(root);
                FocusList();
            };
            items.Add(item);
        }

        var menu = new ContextMenu { ItemsSource = items };
        menu.AddHandler(InputElement.KeyDownEvent, (object? _, KeyEventArgs e) =>
        {
            // Letters A–Z jump straight to the first source whose label starts with that letter;
            // other keys reach the menu as usual.
            if (e.Key < Key.A || e.Key > Key.Z) return;
            var letter = e.Key.ToString();
            var hit = sources.FirstOrDefault(s => s.Label.StartsWith(letter, StringComparison.OrdinalIgnoreCase));
            if (hit is null) return;

            e.Handled = true;
            menu.Close();
            GoDrive(hit.Root);
            FocusList();
        }, RoutingStrategies.Tunnel);
        menu.Open(DriveMenuButton);
    }

    /// <summary>На диск — в запомненную на нём папку, если она ещё есть.</summary>
    private void GoDrive(string root)
    {
        // Falls back to the drive root when the remembered folder is gone.
        var target = _state.DriveMemory.TryGetValue(root, out var remembered) && Directory.Exists(remembered) ? remembered : root;
        Navigate(target, null);
    }

    private void CountMarkedDirs()
    {
        foreach (var row in _rows.Where(r => r.IsDir && !r.IsUp && !r.IsDrive && r.Checked && r.DirSize is null))
            CountDir(row);
        UpdateStatus();
    }

    /// <summary>Вес папки — из кэша или посчитанный в фоне.</summary>
    private void CountDir(FileRow row)
    {
        // A known size shows at once and the folder is counted again, so a changed folder gets its
        // new size; an archive folder's size comes from the archive's index.
        if (_dirSizes.TryGetValue(row.FullPath, out var known))
        {
            row.DirSize = known;
            if (Tab.Archive != null) return;
        }

        var path = row.FullPath;
        Task.Run(() => FolderSize.Bytes(path)).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            // Runs on the UI thread, so the cache and row are updated there; the row keeps the
            // value even if the list has been reloaded.
            _dirSizes[path] = t.Result;
            row.DirSize = t.Result;
            UpdateStatus();
        }));
    }

    /// <summary>Отметить строку под курсором и шагнуть на следующую.</summary>
    private void MarkAndStep()
    {
        if (List.SelectedItem is not FileRow row || row.IsDrive) return;
        if (!row.IsUp) Flip(row);

        // Clamped to the last row, so on the last row it marks and stays put.
        var next = Math.Min(List.SelectedIndex + 1, _rows.Count - 1);
        List.SelectedIndex = next;
        List.ScrollIntoView(_rows[next], null);
    }

    /// <summary>
    /// Отмечает строки по маске из поля; при add неподходящие остаются как были.
    /// </summary>
    private void ApplyMask(bool add)
    {
        var masks = PrivaVo.Core.Mask.Compile((MaskBox.Text ?? "")
            .Split([';', ' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(MaskText.NormalizeToken)
            .Where(m => m.Length > 0));

        foreach (var row in _rows)
        {
            if (row.IsDrive || row.IsUp) continue;
            // An empty mask field matches nothing, so without add it clears every mark.
            var match = masks.Length > 0 && PrivaVo.Core.Mask.Matches(Path.GetFileName(row.Name), masks);
            if (add && !match) continue; // «Добавить»: неподходящие остаются как были
            row.Checked = match;
            if (match) Tab.Marked.Add(row.Name);
            else Tab.Marked.Remove(row.Name);
        }
        CountMarkedDirs(); // и веса отмеченных папок

        MaskButton.Flyout?.Hide();
        FocusList();
    }

    public IReadOnlyList<FileRow> Selection()
    {
        var marked = _rows.Where(r => r.Checked && !r.IsUp && !r.IsDrive).ToList();
        // Marked rows win; only when none are marked does the grid selection count, leaving out
        // the up and drive rows.
        return marked.Count > 0
            ? marked
            : List.SelectedItems.OfType<FileRow>().Where(r => !r.IsUp && !r.IsDrive).ToList();
    }

    /// <summary>
    /// Только отмеченные строки.
    /// </summary>
    public IReadOnlyList<FileRow> Marked() => _rows.Where(r => r.Checked && !r.IsUp && !r.IsDrive).ToList();

    public IEnumerable<string> Names => _rows.Where(r => !r.IsUp).Select(r => r.Name);
    public bool InFolder => Tab.Archive is null && Tab.Path != "" && Directory.Exists(Tab.Path);

    /// <summary>Обновить список по месту, из внешнего кода (например, после диалога).</summary>
    public void ReloadNow(string? select = null)
    {
        if (Tab.Flat) DropFlat();
        // The contents may have changed, so the filter index is dropped and rebuilt on reload, and
        // the requested selection waits for it.
        if (Filtered)
        {
            // содержимое могло измениться — индекс фильтра строится заново
            _indexCts?.Cancel(); _index = null; _indexing = "";
            if (select is not null) _pendingSelect = select;
        }

        Reload(keepScroll: true, select: select);
    }
}
