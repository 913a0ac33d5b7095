using System.Collections.ObjectModel;
using PrivaVo.Core;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

namespace PrivaVo.Views;

public sealed partial class DiffView
{
    /// <summary>One side's cell: ◂ jumps the left panel to that file, ▸ the right.</summary>
    private DataGridTemplateColumn SideColumn(bool left)
    {
        DataGridTemplateColumn column = new()
        {
            Width = new DataGridLength(1.2, DataGridLengthUnitType.Star),
            SortMemberPath = left ? nameof(DiffRow.LeftKey) : nameof(DiffRow.RightKey),
        };
        // Cells are recycled: the button reads its row from DataContext at click time, not from
        // the row the template was built with.
        column.CellTemplate = new FuncDataTemplate<DiffRow>((row, _) =>
        {
            Button go = new()
            {
                Classes = { "small" },
                Content = left ? "◂" : "▸",
                Padding = new Thickness(6, 0),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding(left ? nameof(DiffRow.HasLeft) : nameof(DiffRow.HasRight)),
            };
            ToolTip.SetTip(go, Lang.T(left ? "Показать в левой панели" : "Показать в правой панели"));
            go.Click += (_, e) =>
            {
                if (go.DataContext is DiffRow r) GoTo?.Invoke(left, r.Entry.Rel);
                // Handled so the click does not also reach the grid's tap handler, which would
                // jump a second time.
                e.Handled = true;
            };
            TextBlock text = new() { VerticalAlignment = VerticalAlignment.Center };
            text[!TextBlock.TextProperty] = new Binding(left ? nameof(DiffRow.LeftText) : nameof(DiffRow.RightText));
            StackPanel panel = new() { Orientation = Orientation.Horizontal };
            panel.Children.Add(go);
            panel.Children.Add(text);
            return panel;
        });
        return column;
    }

    /// <summary>The verdict, and how sure the report is that it is one.</summary>
    private DataGridTemplateColumn KindColumn()
    {
        DataGridTemplateColumn column = new()
        {
            Width = new DataGridLength(1.6, DataGridLengthUnitType.Star),
            SortMemberPath = nameof(DiffRow.KindKey),
        };
        column.CellTemplate = new FuncDataTemplate<DiffRow>((_, _) =>
        {
            TextBlock text = new() { VerticalAlignment = VerticalAlignment.Center };
            text[!TextBlock.TextProperty] = new Binding(nameof(DiffRow.KindText));
            // The tone follows the row: BLAKE3 can change it after the cell
            // is built.
            DiffRow? bound = null;
            // Exactly one diff-* class stays set; clearing the others keeps a recycled cell from
            // showing a previous row's tone.
            void Paint()
            {
                string tone = (text.DataContext as DiffRow)?.Tone ?? "";
                foreach (string name in Tones)
                    text.Classes.Set("diff-" + name, name == tone);
            }

            void OnTone(object? s, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(DiffRow.Tone)) Paint();
            }

            text.DataContextChanged += (_, _) =>
            {
                // Unhooking the old row keeps a recycled cell from repainting for a row it no
                // longer shows.
                if (bound != null) bound.PropertyChanged -= OnTone;
                bound = text.DataContext as DiffRow;
                if (bound != null) bound.PropertyChanged += OnTone;
                Paint();
            };
            return text;
        });
        return column;
    }

    /// <summary>
    /// Builds the report over both folders. `scope` is the selection the
    /// comparison is limited to; null or empty is the whole folders. Stays on
    /// screen across changes: a change in either folder redoes the
    /// comparison.
    /// </summary>
    public async Task Run(string left, string right, IReadOnlyCollection<string>? scope)
    {
        // A closed screen compares nothing.
        if (_closed) return;
        // The old source stays with the old pass; its finally sees _cts changed and leaves the
        // busy state alone.
        _cts?.Cancel();
        CancellationTokenSource cts = _cts = new();
        Left = left;
        Right = right;
        _scope = scope;
        _leftPath.Path = left;
        _rightPath.Path = right;
        _scopeNote.IsVisible = scope is { Count: > 0 };
        _scopeNote.Text = scope is { Count: > 0 }
            ? Lang.F("только отмеченное: {0}", string.Join(", ", scope.Take(8)) + (scope.Count > 8 ? " …" : ""))
            : "";
        // Watching starts before the build, so changes made during it still queue an update.
        Watch();
        // The grid is emptied at once, so rows of the previous pair are never shown under the new
        // paths.
        _all = [];
        _view = new DataGridCollectionView(_all) { Filter = o => Fits((DiffRow)o!, _filter) };
        _grid.ItemsSource = _view;
        Busy(true);

        _comparing = true;
        _status.Text = Lang.T("сравниваю…");
        try
        {
            DiffResult result = await Task.Run(()
                => DiffTree.Build(left, right, scope, cts.Token,
                    seen => Dispatcher.UIThread.Post(() =>
                    {
                        // _comparing keeps late progress posts from overwriting the result or
                        // error text once the build has returned.
                        if (!cts.IsCancellationRequested && _comparing)
                            _status.Text = Lang.F("сравниваю… файлов: {0}", seen);
                    })), cts.Token);
            // A superseded pass leaves the flag and the status to the pass that replaced it.
            if (_cts == cts) _comparing = false;
            // A stopped or superseded build leaves the empty grid; its result is dropped.
            if (cts.IsCancellationRequested) return;
            _all = new ObservableCollection<DiffRow>(result.Entries.Select(e => new DiffRow(e)));
            _view = new DataGridCollectionView(_all) { Filter = o => Fits((DiffRow)o!, _filter) };
            _grid.ItemsSource = _view;
            _grid.SelectedItem = null;   // a new view makes its first row current, and the grid would select it
            // Set after the view is built, which is safe because the filter reads _filter at
            // refresh time.
            _filter = Filter.All;
            _filesSeen = result.FilesSeen;
            BuildChips();
            _view.Refresh();
            _status.Text = Summary();
        }
        catch (OperationCanceledException)
        {
            if (_cts != cts) return;
            _comparing = false;
            _status.Text = Lang.T("сравнение остановлено");
        }
        catch (Exception e)
        {
            _comparing = false;
            _status.Text = Lang.F("сравнение не удалось: {0}", e.Message);
        }
        finally
        {
            // Only the current comparison clears busy and replays deferred updates; a superseded
            // one leaves both to its successor.
            if (_cts == cts)
            {
                Busy(false);
                if (_updateAgain && !_closed) _ = Update();
            }
        }
    }

    /// <summary>Redo the comparison now, as an update over the rows on screen.</summary>
    public void Refresh()
    {
        // Left is empty until the first Run.
        if (_closed || Left.Length == 0) return;
        _ = Update();
    }

    /// <summary>
    /// The comparison and BLAKE3 results are already on screen — updating over
    /// them is a patch, not a re-run: the tree is rebuilt in the background and
    /// merged under the aligned rows, so a name that stayed keeps its row (and
    /// the filter, the selection, the columns), and its verified content too
    /// whenever both sides still look the same.
    /// </summary>
    private async Task Update()
    {
        if (_closed) return;
        // One pass at a time: a request during a pass asks for another one
        // after it.
        if (_updating) { _updateAgain = true; return; }
        // A full comparison or BLAKE3 in flight already covers its folders.
        if (_stop.IsVisible) { _updateAgain = true; return; }
        _updating = true;
        try
        {
            do
            {
                _updateAgain = false;
                string left = Left, right = Right;
                IReadOnlyCollection<string>? scope = _scope;
                string note = _status.Text ?? "";
                // The previous text is kept after the prefix, so the totals stay readable during
                // the rebuild.
                _status.Text = Lang.T("обновляю…") + (string.IsNullOrEmpty(note) ? "" : " · " + note);
                CancellationTokenSource cts = _updateCts = new();
                DiffResult result;
                try
                {
                    result = await Task.Run(() => DiffTree.Build(left, right, scope, cts.Token, null), cts.Token);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception e)
                {
                    if (!_closed) _status.Text = Lang.F("сравнение не удалось: {0}", e.Message);
                    return;
                }
                // The screen was handed to another comparison meanwhile: this
                // tree is no longer what is on it.
                if (_closed || left != Left || right != Right) return;
                Merge(result);
                _filesSeen = result.FilesSeen;
                BuildChips();
                _status.Text = Summary();
            } while (_updateAgain && !_closed);
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Two readings of one side are the same thing when existence, kind,
    /// size, time and file count all agree.
    /// </summary>
    private static bool SameSide(DiffSide a, DiffSide b)
        => a.Exists == b.Exists && a.IsDir == b.IsDir
           && a.Size == b.Size && a.Modified == b.Modified && a.Files == b.Files;

    /// <summary>The comparison at its own place, with BLAKE3 carried over on every name that did not change under it.</summary>
    private void Merge(DiffResult result)
    {
        // Ignoring case here must agree with the comparisons in the insert loop below, or a row
        // would be both kept and inserted.
        Dictionary<string, DiffRow> old = new(StringComparer.OrdinalIgnoreCase);
        foreach (DiffRow r in _all) old[r.Entry.Rel] = r;
        foreach (DiffEntry entry in result.Entries)
        {
            // BLAKE3 is carried over only when both sides read the same: any change in size, time
            // or count invalidates the hash.
            if (old.TryGetValue(entry.Rel, out DiffRow? prev)
                && entry.Hashable && SameSide(prev.Entry.Left, entry.Left) && SameSide(prev.Entry.Right, entry.Right))
            {
                entry.Content = prev.Entry.Content;
                entry.ContentError = prev.Entry.ContentError;
            }
        }
        HashSet<string> rels = new(result.Entries.Select(e => e.Rel), StringComparer.OrdinalIgnoreCase);
        // Removal runs backwards so indices not yet visited stay valid.
        for (int i = _all.Count - 1; i >= 0; i--)
            if (!rels.Contains(_all[i].Entry.Rel)) _all.RemoveAt(i);
        int n = 0;
        foreach (DiffEntry entry in result.Entries)
        {
            // Assumes both lists share one order: after removal, _all is a subsequence of the new
            // entries, so a single forward walk aligns them. Example: old [a,c], new [a,b,c]
            // inserts b at 1.
            if (n < _all.Count && string.Equals(_all[n].Entry.Rel, entry.Rel, StringComparison.OrdinalIgnoreCase))
            {
                DiffEntry o = _all[n].Entry;
                if (o.Kind != entry.Kind || o.Content != entry.Content || o.Error != entry.Error
                    || !SameSide(o.Left, entry.Left) || !SameSide(o.Right, entry.Right))
                    _all[n] = new DiffRow(entry);
            }
            else _all.Insert(n, new DiffRow(entry));
            n++;
        }
    }

    private void Watch()
    {
        // A new pair replaces the old watchers, so events from the previous folders cannot trigger
        // updates.
        Detach();
        foreach (string root in (string[])[Left, Right])
        {
            try
            {
                FileSystemWatcher watcher = new(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                        | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                };
                FileSystemEventHandler any = (_, _) => Poke();
                watcher.Created += any;
                watcher.Deleted += any;
                watcher.Changed += any;
                watcher.Renamed += (_, _) => Poke();
                // A lost event can hide any change, so an error is treated as one.
                watcher.Error += (_, _) => Poke();
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch { /* a folder that vanished meanwhile: the comparison says how */ }
        }
    }

    // Events arrive on pool threads and in bursts: bounce them to the UI,
    // then settle.
    private void Poke()
    {
        // Only the first event of a burst posts; the flag is reset on the UI thread before the
        // timer restarts, so later events post again.
        if (Interlocked.Exchange(ref _pokePosted, 1) != 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref _pokePosted, 0);
            _settle.Stop();
            _settle.Start();
        });
    }

    /// <summary>Stops watching both folders.</summary>
    public void Detach()
    {
        foreach (FileSystemWatcher watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
        _settle.Stop();
    }

    /// <summary>Running vs not: stop button and the action buttons.</summary>
    private void Busy(bool on)
    {
        _stop.IsVisible = on;
        // Marking, re-running and BLAKE3 would read rows that the running pass is still writing.
        _mark.IsEnabled = _again.IsEnabled = _check.IsEnabled = !on;
    }

    private static readonly string[] Tones = ["left", "right", "warn", "error", "ok"];

    private bool Fits(DiffRow row, Filter filter)
    {
        DiffEntry entry = row.Entry;
        return filter switch
        {
            Filter.All => entry.Problem,
            Filter.OnlyLeft => entry.Kind == DiffKind.OnlyLeft,
            Filter.OnlyRight => entry.Kind == DiffKind.OnlyRight,
            Filter.Changed => entry.Differs && entry.Kind is not (DiffKind.OnlyLeft or DiffKind.OnlyRight),
            Filter.Failed => entry.Kind == DiffKind.Failed || entry.Content == ContentState.Failed,
            _ => entry.Matches,
        };
    }

    /// <summary>Totals are sentences: differences, what could not be read, and — when BLAKE3 ran — how many pairs carry its mark.</summary>
    private string Summary()
    {
        List<DiffRow> pairs = [.. _all.Where(r => r.Entry.Matches)];
        int proven = pairs.Count(r => r.Entry.Content == ContentState.Same);
        // datewise is the matched pairs without a BLAKE3 confirmation. Example: 10 pairs, 7 Same
        // gives 7 ✓ and 3 by date and size.
        int datewise = pairs.Count - proven;
        string head = Lang.F("различий: {0} · не удалось сравнить: {1}",
            _all.Count(r => r.Entry.Differs),
            _all.Count(r => r.Entry.Kind == DiffKind.Failed || r.Entry.Content == ContentState.Failed));
        string pool = pairs.Count == 0 ? ""
            : proven == 0 ? Lang.F("остальные {0} совпали по дате и размеру", pairs.Count)
            : datewise == 0 ? Lang.F("остальные {0} совпали, BLAKE3 ✓", pairs.Count)
            : Lang.F("остальные {0} совпали: {1} BLAKE3 ✓, {2} по дате и размеру", pairs.Count, proven, datewise);
        return pool.Length == 0 ? head : head + " · " + pool;
    }

    /// <summary>Filter toggles, mirroring the panels' row of switches.</summary>
    private void BuildChips()
    {
        _chips.Children.Clear();
        _filterButtons.Clear();
        (Filter filter, string caption, string tip)[] specs =
        [
            (Filter.All, "ВСЕ РАЗЛИЧИЯ", "Всё, что отличается, и то, что сравнить не удалось."),
            (Filter.OnlyLeft, "ТОЛЬКО СЛЕВА", "Есть только в левой папке."),
            (Filter.OnlyRight, "ТОЛЬКО СПРАВА", "Есть только в правой папке."),
            (Filter.Changed, "ИЗМЕНЁННЫЕ", "Есть с обеих сторон, но другая дата, другой размер или, после BLAKE3, другие байты."),
            (Filter.Failed, "ОШИБКИ", "Не удалось сравнить: папка не читается, ссылка на другую папку, хеш не посчитан. Такое не считается совпавшим."),
            (Filter.Matched, "СОВПАВШИЕ", "Пары, совпавшие полностью: дата и размер, а после ПРОВЕРИТЬ BLAKE3 — и байты. Здесь ищут подтверждение, что копия цела. ОТМЕТИТЬ В ПАНЕЛЯХ отметит их с обеих сторон."),
        ];
        foreach ((Filter filter, string caption, string tip) in specs)
        {
            // Counts are taken over all rows regardless of the current filter, so every chip shows
            // its own total.
            int count = _all.Count(r => Fits(r, filter));
            ToggleButton chip = new()
            {
                Content = $"{Lang.T(caption)} · {count}",
                Classes = { "switch" },
                IsChecked = filter == _filter,
            };
            ToolTip.SetTip(chip, Lang.T(tip));
            chip.Click += (_, _) =>
            {
                _filter = filter;
                // Toggles flip themselves on click; re-checking all of them keeps exactly one on,
                // even when the active chip is clicked again.
                foreach (ToggleButton b in _filterButtons.Values) b.IsChecked = b == chip;
                _view.Refresh();
            };
            _filterButtons[filter] = chip;
            _chips.Children.Add(chip);
        }
    }

    /// <summary>
    /// Selected rows when there are any — what the selection buttons act on —
    /// otherwise the whole filtered view.
    /// </summary>
    private List<DiffRow> Chosen(Func<DiffRow, bool> which)
    {
        List<DiffRow> selected = [.. _grid.SelectedItems.OfType<DiffRow>()];
        // With no selection, only what the current filter shows is acted on.
        List<DiffRow> pool = selected.Count > 0 ? selected : [.. _view.Cast<DiffRow>()];
        return [.. pool.Where(which)];
    }

    // ---- handlers --------------------------------------------------------

    private bool OnFilter(object? o) => Fits((DiffRow)o!, _filter);
    private void OnCheck(object? _, RoutedEventArgs __) => CheckContent();

    /// <summary>
    /// Record on both sides: the selected differences, or all shown ones, as
    /// marks in the panels.
    /// </summary>
    private void OnMark(object? _, RoutedEventArgs __) => Mark?.Invoke(
        [.. Chosen(r => r.Entry.Matches || (r.Entry.Differs && r.Entry.Kind != DiffKind.Failed)).Select(r => r.Entry)]);
    private void OnAgain(object? _, RoutedEventArgs __) => Run(Left, Right, _scope);
    private void OnStop(object? _, RoutedEventArgs __) => _cts?.Cancel();

    /// <summary>Opens a panel at the selected row; a row on both sides takes the left one.</summary>
    private void OnRow(object? _, TappedEventArgs __)
    {
        if (_grid.SelectedItem is DiffRow row && (row.HasLeft || row.HasRight))
            GoTo?.Invoke(row.HasLeft, row.Entry.Rel);
    }

    private void OnSettled(object? _, EventArgs __)
    {
        _settle.Stop();
        // While a panel is busy the tick is dropped, not deferred; a later change restarts the
        // timer.
        if (_closed || FilePanel.Busy) return;
        _ = Update();
    }
}
