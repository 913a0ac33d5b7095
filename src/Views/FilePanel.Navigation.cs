/*
 * Moves one panel's active tab between folders, archives and the drive list, and rebuilds what it
 * shows. Navigate, Up, EnterCurrent and Travel change Tab's location and history and then call
 * Reload. Reload takes rows from an archive, a folder, search results or a cached flat scan, then
 * filters, sorts, restores the cursor and starts a FileSystemWatcher. Work is shared through Tab
 * (path, marks, filter, history) and through fields such as _flat, _signature and _quick.
 * StartFlat reads the tree in the background and calls Reload again on the UI thread when the scan
 * ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using System.Runtime.CompilerServices;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using PrivaVo.Core;
using FileRow = PrivaVo.Core.FileRow;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace PrivaVo.Views;

public partial class FilePanel : UserControl
{
    /// <summary>
    /// Static, so while it is set every panel's Reload only refreshes crumbs and drive checks and
    /// reads no listing.
    /// </summary>
    public static bool HoldLists { get; set; }

    private object TabFace(ToggleButton button, TabState tab, bool active)
    {
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The close cross comes first, pulled left by a negative margin; the caption follows, then
        // the empty Flag.
        var close = Close(button, () => CloseTab(tab), active);
        close.Margin = new Thickness(-6.5, 0, 0, 0);
        line.Children.Add(close);

        var mark = MarkerBrush(tab.Marker);
        if (mark != null)
            line.Children.Add(new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = mark,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 3, 0)
            });

        // If TabContent does not return a Control, a plain TextBlock with the same caption takes
        // its place.
        line.Children.Add(TabContent(TabCaption(tab)) as Control
            ?? new TextBlock { Text = TabCaption(tab), VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(Flag());
        return line;
    }

    /// <summary>Крестик вкладки: виден на активной; щелчок закрывает, не переключая вкладку.</summary>
    private Control Close(ToggleButton button, Action close, bool active)
    {
        // On an inactive tab the cross is transparent and not hit-testable, so it is neither seen
        // nor clicked there.
        var mark = new Button
        {
            Content = MenuIcon("x"), Focusable = false, Padding = new Thickness(0), Width = 14, Height = 14,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center, Opacity = active ? 0.8 : 0, IsHitTestVisible = active,
        };
        mark.Classes.Add("tabclose");
        Tip(mark, "Закрыть вкладку (Ctrl+W).");
        // Marking the click handled stops it from routing on to the tab's own button.
        mark.Click += (_, e) => { close(); e.Handled = true; };
        return mark;
    }

    /// <summary>Пустой флажок справа от подписи: уравновешивает крестик слева.</summary>
    private static Control Flag() => new Border { Width = 6 };

    private void CloseTab(TabState tab) => CloseTab(_state.Tabs.IndexOf(tab));

    public void Reload(bool force = false, string? select = null, bool keepSelection = false, bool keepScroll = false,
        bool preserveMode = false, string? selectName = null)
    {
        // Callers name the same two things differently: keepSelection, keepScroll and preserveMode
        // all ask for a rebuild (the cursor stays on its name), selectName is select.
        force |= keepSelection || keepScroll || preserveMode;
        select ??= selectName;
        if (HoldLists)
        {
            BuildCrumbs();
            UpdateDriveChecks();
            return;
        }
        // Search tokens left in a tab that is no longer flat end the search, and the cached _index
        // is discarded.
        if (!Tab.Flat && SearchTokens.Any(Tab.Filter))
        {
            Tab.Search = false;
            Tab.Filter = [];
            Tab.FilterTitle = "";
            _index = null;
        }
        // Found results are kept only while the tab is both searching and flat.
        if (!Tab.Search || !Tab.Flat) Tab.Found = null;
        // Drives are rebuilt only once a set has been cached and the current DriveSet() differs
        // from it.
        if (_driveSet.Length > 0 && DriveSet() != _driveSet)
            BuildDrives();
        // If the open archive's file is gone, the archive is dropped and the tab falls back to its
        // folder listing.
        if (Tab.Archive is { } openArchive && !File.Exists(openArchive.File)) DropArchive(Tab);

        List<FileRow> rows;
        bool inArchive = Tab.Archive != null;
        bool flatOpen = Tab.Archive == null && Tab.Flat && Tab.Path != Listing.Top;
        // A scan is needed when there are no search results and the cached flat list is missing or
        // belongs to another root. For example, turning flat on in one folder while _flatRoot
        // holds another starts StartFlat and shows an empty list until the scan reloads.
        bool needScan = flatOpen && Tab.Found == null && (_flat == null || _flatRoot != Tab.Path);
        try
        {
            if (Tab.Archive != null)
                rows = ArchiveRows();
            else if (!flatOpen)
                rows = Listing.Read(Tab.Path, _palette);
            else if (Tab.Found != null)
                rows = FoundRows();
            else if (needScan)
            {
                StartFlat();
                rows = [];
            }
            else
                rows = _flat!.ToList();
        }
        catch (Exception ex)
        {
            // A read failure returns early, so the previous rows and signature stay as they were.
            PlainStatus("не читается: " + ex.Message);
            return;
        }

        _selectWanted = select;
        // Names are collected before filtering and quick search, so marks on rows hidden by them
        // survive the IntersectWith below.
        var titles = rows.Select(r => r.Name).ToList();

        // Archive rows skip the mask filter; every other source goes through ApplyFilter before
        // sorting.
        rows = Listing.Sort(inArchive ? rows : ApplyFilter(rows), Tab.Sort, Tab.Desc);

        if (_quick.Length > 0)
            rows = rows.Where(r => r.Name.Contains(_quick, StringComparison.OrdinalIgnoreCase)).ToList();

        // The ".." row is added after sorting and filtering, so it always stays first and is never
        // filtered out.
        if (Tab.Path != Listing.Top)
            rows.Insert(0, new FileRow
            {
                Name = "..",
                Display = "..",
                IsDir = true,
                IsUp = true,
                FullPath = Listing.Parent(Tab.Path),
                Colour = _palette.Plain
            });

        // The signature covers the archive and its inner folder, the path, and each row's name,
        // size and time. If it is unchanged, nothing is forced and no select is given, only the
        // status is refreshed and the list is not reset.
        string signature = (inArchive ? Tab.Archive!.File + "|" + Tab.ArchiveDir + "\n" : "")
                           + Tab.Path + "\n"
                           + string.Join("\n", rows.Select(r => $"{r.Name}/{r.Size}/{r.Modified?.Ticks}"));
        if (!force && select is null && signature == _signature)
        {
            UpdateStatus();
            return;
        }

        _signature = signature;

        // While a scan is pending, rows is empty and intersecting would wipe every mark, so the
        // step is skipped.
        if (!needScan)
            Tab.Marked.IntersectWith(titles);

        foreach (var row in rows)
        {
            row.Checked = Tab.Marked.Contains(row.Name);
            // Sizes are counted here only for folders already recorded in _dirSizes whose row has
            // no size yet.
            if (row.IsDir && row.DirSize is null && _dirSizes.ContainsKey(row.FullPath))
                CountDir(row);
        }

        // An explicit select wins; otherwise the cursor stays on the name that is selected now.
        string? keep = select ?? (List.SelectedItem as FileRow)?.Name;
        _rows = rows;
        List.ItemsSource = rows;
        // A name that is not found gives -1, which becomes 0. Navigate's select of "" matches no
        // row and so lands on the first row, which is ".." whenever the tab is not at Listing.Top.
        int wanted = keep is null ? 0
            : Math.Max(0, rows.FindIndex(r => string.Equals(r.Name, keep, StringComparison.OrdinalIgnoreCase)));
        if (rows.Count > 0)
        {
            List.SelectedIndex = wanted;
            List.ScrollIntoView(rows[wanted], null);
        }

        BuildCrumbs();
        UpdateDriveChecks();
        CountMarkedDirs();
        Watch();
    }

    private void Watch()
    {
        // The previous watcher is always disposed; the empty path and missing folders get none.
        _watcher?.Dispose();
        _watcher = null;
        if (Tab.Path == "" || !Directory.Exists(Tab.Path)) return;

        try
        {
            _watcher = new FileSystemWatcher(Tab.Path)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                    NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = Filtered || Tab.Flat
            };
            bool flat = Tab.Flat;
            // flat is captured when the watcher is set up, so later mode changes do not affect
            // this handler until Watch runs again.
            FileSystemEventHandler poke = (_, e) =>
            {
                // A name containing a separator belongs to a subfolder. There, content changes
                // matter only in flat view, while creates, deletes and renames set _deepPending
                // before CatchUp.
                if (e.Name?.Contains(Path.DirectorySeparatorChar) == true)
                {
                    if (e.ChangeType == WatcherChangeTypes.Changed && !flat) return;
                    _deepPending = true;
                }
                CatchUp();
            };
            // A 64 KB buffer; when it overflows, Error treats the loss as a deep change.
            _watcher.InternalBufferSize = 65536;
            _watcher.Error += (_, _) => { _deepPending = true; CatchUp(); };
            _watcher.Created += poke;
            _watcher.Deleted += poke;
            _watcher.Changed += poke;
            // RenamedEventArgs derives from FileSystemEventArgs, so renames go through the same
            // handler.
            _watcher.Renamed += (s, e) => poke(s, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch { /* the disc is gone or not accessible */ }
    }

    private void UpdateStatus()
    {
        // On the Windows drive list the status is just the number of rows.
        if (Tab.Path == "" && OperatingSystem.IsWindows())
        {
            PlainStatus($"дисков {_rows.Count}");
            return;
        }

        if (Tab.Flat && _flatScanning == Tab.Path)
        {
            PlainStatus(Lang.T("плоский вид: читаю дерево…"));
            MarksChanged?.Invoke();
            return;
        }

        // The ".." row is left out of every count and sum below.
        var files = _rows.Where(r => !r.IsUp).ToList();
        var nonFolders = files.Where(r => !r.IsDir).ToList();
        var folders = files.Where(r => r.IsDir).ToList();
        var marked = files.Where(r => r.Checked).ToList();
        long total = files.Sum(r => r.Bytes);
        long chosen = marked.Sum(r => r.Bytes);

        // The byte figures are collected in the order they appear in the text, because RichStatus
        // searches for them left to right.
        var shares = new List<string> { Bytes(chosen), Bytes(total) };
        string? freeIn = null;
        string? freeBy = null;
        try
        {
            // Free space comes from the path's root drive. Any failure, or a drive that is not
            // ready, leaves freeIn null and selects the shorter format.
            string? root = Path.GetPathRoot(Tab.Path);
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                if (drive.IsReady)
                {
                    freeIn = Bytes(drive.AvailableFreeSpace);
                    freeBy = Bytes(drive.TotalSize);
                }
            }
        }
        catch { }

        string text = freeIn == null
            ? Lang.F("{0} из {1}, файлов {2} из {3}, папок {4} из {5}", shares[0], shares[1],
                marked.Count(r => !r.IsDir), nonFolders.Count,
                marked.Count(r => r.IsDir), folders.Count)
            : Lang.F("{0} из {1}, файлов {2} из {3}, папок {4} из {5} · свободно {6} из {7}", shares[0], shares[1],
                marked.Count(r => !r.IsDir), nonFolders.Count,
                marked.Count(r => r.IsDir), folders.Count, freeIn, freeBy!);
        if (freeIn != null) { shares.Add(freeIn); shares.Add(freeBy!); }
        // The flat and archive prefixes are put in front after the figures are collected;
        // RichStatus still finds those figures by searching the text.
        if (Tab.Flat) text = Lang.T(_flatCut ? "плоский вид, первые 200 000 файлов" : "плоский вид") + " · " + text;
        if (Tab.Archive is { } view)
            text = Lang.F("в архиве {0}, только чтение", Path.GetFileName(view.File))
                   + (view.Unsafe > 0 ? " · " + Lang.F("небезопасных путей не показано: {0} — распаковка отключена", view.Unsafe) : "")
                   + " · " + text;
        RichStatus(text, shares);
        MarksChanged?.Invoke();
    }

    /// <summary>Turns the flat view of the current folder on or off.</summary>
    public void ToggleFlat()
    {
        // Flat view is refused inside an archive and on the drive list.
        if (InArchive) { PlainStatus("плоский вид — в папке, а не в архиве"); ShowView(); return; }
        if (Tab.Path == Listing.Top)
        {
            PlainStatus("плоский вид — в папке, а не на списке дисков");
            ShowView();
            return;
        }
        // During a search the toggle clears the filter instead of leaving flat view.
        if (Tab.Search) { ClearFilter(); return; }

        Tab.Flat = !Tab.Flat;
        // The cache is dropped before Reload, so turning flat view on always starts a fresh scan.
        DropFlat();
        ShowView();
        Reload(force: true);
        FilterChanged?.Invoke();
    }

    private void DropFlat()
    {
        // Cancelling makes the pending scan's continuation discard its result; clearing
        // _flatScanning lets StartFlat start again.
        _flatCts?.Cancel();
        _flat = null;
        _flatRoot = "";
        _flatScanning = "";
        _flatCut = false;
    }

    /// <summary>Reads the folder tree in the background and shows it when done.</summary>
    private void StartFlat()
    {
        string root = Tab.Path;
        // A scan already running for this root is not started a second time.
        if (_flatScanning == root) return;
        _flatCts?.Cancel();
        // The closure holds this particular source. A later StartFlat or DropFlat cancels it, and
        // the check in the continuation then drops the stale result.
        var cts = _flatCts = new CancellationTokenSource();
        _flatScanning = root;
        var palette = _palette;
        // ReadFlat stops at 200 000 entries. The continuation runs whether the task succeeded,
        // failed or was cancelled, and posts its work to the UI thread.
        Task.Run(() => Listing.ReadFlat(root, palette, cts.Token, 200000), cts.Token).ContinueWith(t =>
            Dispatcher.UIThread.Post(() =>
            {
                if (cts.IsCancellationRequested) return;
                _flatScanning = "";
                if (t.IsFaulted || t.IsCanceled)
                {
                    // _flatScanning was cleared before this point, so a later Reload can retry the
                    // scan.
                    PlainStatus(Lang.F("дерево не читается: {0}", t.Exception?.GetBaseException().Message ?? ""));
                    return;
                }
                // If the tab has left flat view or moved to another folder, the finished scan is
                // discarded.
                if (!Tab.Flat || Tab.Path != root) return;
                (_flat, _flatCut) = (t.Result.Item1, !t.Result.Item2); // ReadFlat says "complete", _flatCut means "cut short"
                _flatRoot = root;
                // _flat and _flatRoot now match, so this Reload reads the cache instead of
                // scanning.
                Reload(force: true);
            }));
    }

    private List<FileRow> FoundRows()
    {
        // Results are refreshed through SearchRun.Refresh and stored back on Tab. Each row's Name
        // is the relative path, so marks in this view are keyed by relative path.
        Tab.Found = SearchRun.Refresh(Tab.Found!);
        return Tab.Found!.Select(f => new FileRow
        {
            Name = f.Rel,
            FullPath = f.FullPath,
            Size = f.Size,
            Modified = f.Modified,
            Display = f.Rel,
            Colour = _palette.For(Path.GetFileName(f.Rel), false, f.Modified, false)
        }).ToList();
    }

    /// <summary>Whether a folder is shown in the flat view.</summary>
    public bool Flat => Tab.Flat && InFolder;

    /// <summary>Marks the given names in this tab, dropping archive, filter and quick search first.</summary>
    public (int Count, bool Searching) MarkFromDiff(IEnumerable<string> names, bool flat)
    {
        // Archive, filter, search results and quick search are all cleared, so the names are
        // matched against the plain folder or flat listing.
        if (Tab.Archive != null) DropArchive(Tab);

        bool searching = false;
        if (Tab.Filter.Count > 0 || Tab.Found != null)
        {
            Tab.Found = null;
            Tab.Search = false;
            Tab.Filter = [];
            Tab.FilterTitle = "";
            _indexCts?.Cancel();
            _index = null;
            _indexing = "";
            searching = true;
        }
        if (_quick.Length > 0)
        {
            _quick = "";
            QuickBox.Text = "";
            QuickBox.IsVisible = false;
            searching = true;
        }
        if (Tab.Flat != flat)
        {
            Tab.Flat = flat;
            DropFlat();
            ShowView();
        }
        // The marks are replaced as a whole, not merged.
        Tab.Marked.Clear();
        foreach (string name in names) Tab.Marked.Add(name);

        Reload(force: true);
        Changed?.Invoke();
        FilterChanged?.Invoke();
        // While a flat scan is pending no rows exist, so the kept marks are counted instead.
        // Otherwise the count is of checked rows, because Reload has already dropped marks whose
        // names are not listed.
        return ((Tab.Flat && _flatScanning == Tab.Path) ? Tab.Marked.Count : _rows.Count(r => r.Checked), searching);
    }

    public Control NewFileAnchor => NewFileButton;

    public void GoBack() => Travel(Tab.Back, Tab.Forward);
    public void GoForward() => Travel(Tab.Forward, Tab.Back);

    /// <summary>Goes to the last existing folder of one history stack and puts the current one onto the other.</summary>
    private void Travel(List<string> from, List<string> to)
    {
        // Entries are popped until one exists or is Listing.Top; entries that no longer exist are
        // thrown away.
        while (from.Count > 0)
        {
            string target = from[^1];
            from.RemoveAt(from.Count - 1);
            if (target == Listing.Top || Directory.Exists(target))
            {
                string here = Tab.Path;
                // Going back up to the parent puts the cursor on the folder that was just left.
                bool up = here != Listing.Top && string.Equals(Listing.Parent(here), target, StringComparison.OrdinalIgnoreCase);
                string? select = null;
                if (up)
                {
                    string name = Path.GetFileName(here.TrimEnd('\\', '/'));
                    // A root such as "D:\" has no file name, so the name to select becomes the
                    // path trimmed of backslashes, "D:".
                    select = name is { Length: > 0 } ? name : here.TrimEnd('\\');
                }
                // _travelling stops Navigate from writing history; finally resets it even if
                // Navigate throws.
                _travelling = true;
                try { Navigate(target, select); }
                finally { _travelling = false; }
                // The folder that was left goes onto the opposite stack only after the move
                // succeeds.
                to.Add(here);
                UpdateTravel();
                return;
            }
        }
        UpdateTravel();
    }

    private void UpdateTravel()
    {
        BackButton.IsEnabled = Tab.Back.Count > 0;
        ForwardButton.IsEnabled = Tab.Forward.Count > 0;
    }

    private void InvertMarks()
    {
        // Only plain files are flipped; folders, "..", and drive rows keep their marks.
        foreach (var r in _rows.Where(r => !r.IsDir && !r.IsUp && !r.IsDrive))
        {
            r.Checked = !r.Checked;
            if (r.Checked) Tab.Marked.Add(r.Name); else Tab.Marked.Remove(r.Name);
        }
        CountMarkedDirs();
    }

    private void CountAllDirs()
    {
        var dirs = _rows.Where(r => r.IsDir && !r.IsUp && !r.IsDrive).ToList();
        foreach (var d in dirs) CountDir(d);
        if (dirs.Count > 0) PlainStatus(Lang.F("считаю размеры папок: {0}…", dirs.Count));
    }

    private void PlainStatus(string text)
    {
        // Inlines are cleared so the rich text of an earlier status does not stay on screen.
        Status.Inlines?.Clear();
        Status.Text = text;
    }

    /// <summary>
    /// Shows the status line with the given parts, searched in order, drawn in the accent colour.
    /// </summary>
    private void RichStatus(string text, IReadOnlyList<string> accents)
    {
        var strokes = new InlineCollection();
        int from = 0;
        foreach (string accent in accents)
        {
            // Each search starts where the previous accent ended; an accent that is not found is
            // skipped and the next one is searched from the same point. For example, "1 КБ из 5
            // КБ" with accents "1 КБ" and "5 КБ" gives an accent run, " из ", and another accent
            // run.
            int at = text.IndexOf(accent, from, StringComparison.Ordinal);
            if (at < 0) continue;
            if (at > from) strokes.Add(new Run(text[from..at]));
            var run = new Run(accent);
            // The colour is bound as a dynamic resource, so it follows theme changes.
            run[!TextElement.ForegroundProperty] = new DynamicResourceExtension("WarmInk");
            strokes.Add(run);
            from = at + accent.Length;
        }
        if (from < text.Length) strokes.Add(new Run(text[from..]));
        Status.Text = null;
        Status.Inlines = strokes;
    }

    public void Navigate(string path, string? select = null)
    {
        // A missing folder is ignored without a message; the empty path is let through.
        if (path != "" && !Directory.Exists(path)) return;

        _archiveCts?.Cancel();
        // The archive is kept only when the tab is pinned and the target differs, because that
        // move happens in a new neighbour tab.
        if (Tab.Archive != null && (!Tab.Pinned
            || string.Equals(path, Tab.Path, StringComparison.OrdinalIgnoreCase)))
            DropArchive(Tab);

        // A pinned tab keeps its place: a copy of its location, with its sort order, is inserted
        // right after it and made active.
        if (Tab.Pinned && !string.Equals(path, Tab.Path, StringComparison.OrdinalIgnoreCase))
        {
            var neighbour = new TabState { Path = Tab.Path, Sort = Tab.Sort, Desc = Tab.Desc };
            _state.Tabs.Insert(_state.ActiveTab + 1, neighbour);
            _state.ActiveTab++;
            NormalizeOrder();
        }

        // Only a real change of folder, compared case-insensitively, records history (the oldest
        // entry is dropped beyond 100). It also resets flat view, search, results, marks and quick
        // search; navigating to the same folder keeps them.
        if (!string.Equals(path, Tab.Path, StringComparison.OrdinalIgnoreCase))
        {
            if (!_travelling)
            {
                Tab.Back.Add(Tab.Path);
                if (Tab.Back.Count > 100) Tab.Back.RemoveAt(0);
                Tab.Forward.Clear();
            }
            if (Tab.Flat)
            {
                Tab.Flat = false;
                DropFlat();
                ShowView();
            }
            if (Tab.Search)
            {
                Tab.Search = false;
                Tab.Filter = [];
                Tab.FilterTitle = "";
                _index = null;
            }
            Tab.Found = null;
            Tab.Marked.Clear();
            if (_quick.Length > 0)
            {
                _quick = "";
                QuickBox.Text = "";
                QuickBox.IsVisible = false;
            }
        }

        if (path == "") FilterChip.IsVisible = false;
        Tab.Path = path;
        if (path != "")
        {
            string? root = Path.GetPathRoot(path);
            // The last folder visited on each drive root is remembered in DriveMemory.
            if (!string.IsNullOrEmpty(root)) _state.DriveMemory[root] = path;
        }
        // Passing "" rather than null makes Reload rebuild past its signature check, and when
        // nothing matches it puts the cursor on the first row.
        Reload(force: true, select: select ?? "");
        RefreshTabs();
        UpdateTravel();
        Changed?.Invoke();
    }

    public void Up()
    {
        if (InArchive)
        {
            ArchiveUp();
            return;
        }
        if (Tab.Path == Listing.Top) return;
        string trimmed = Tab.Path.TrimEnd('\\', '/');
        string select = Path.GetFileName(trimmed);
        // At a root the file name is empty, so the trimmed path is selected instead.
        if (select.Length == 0) select = Tab.Path.TrimEnd('\\');
        Navigate(Listing.Parent(Tab.Path), select);
    }

    public void EnterCurrent()
    {
        if (List.SelectedItem is not FileRow row) return;
        if (row.IsUp) { Up(); return; }
        if (InArchive)
        {
            if (row.IsDir) GoArchiveDir(Inside(row.Name));
            else OpenFromArchive(row);
            return;
        }
        if (row.IsDir)
        {
            Navigate(row.FullPath);
            return;
        }
        // A file is entered as an archive only if Archiver.Enters accepts its name and the file
        // still exists; any other file is opened outside the program, and errors go to the status
        // line.
        if (Archiver.Enters(row.Name) && File.Exists(row.FullPath))
        {
            EnterArchive(row.FullPath);
            return;
        }
        try { Launch.Open(row.FullPath); }
        catch (Exception ex) { PlainStatus("не открывается: " + ex.Message); }
    }

    private void Flip(FileRow row)
    {
        row.Checked = !row.Checked;
        if (row.Checked) Tab.Marked.Add(row.Name); else Tab.Marked.Remove(row.Name);
        CountMarkedDirs();
    }

    public Func<IReadOnlyList<string>>? DraftMasks { get; set; }

    public IReadOnlyList<string> Filter => Tab.Filter;
    public string FilterTitle => Tab.FilterTitle;
    /// <summary>
    /// Not true on the empty path or inside archives; Watch uses it to decide whether to watch
    /// subfolders.
    /// </summary>
    public bool Filtered => Tab.Filter.Count > 0 && Tab.Path != "" && Tab.Archive == null;

    public event Action? FilterChanged;

    public void SetFilter(string title, IReadOnlyList<string> masks)
    {
        if (Tab.Archive != null) DropArchive(Tab);
        // Tokens are normalised, and _index is dropped so the next Reload applies the filter
        // afresh.
        Tab.Filter = MaskText.NormalizeTokens(masks);
        Tab.FilterTitle = title;
        _index = null;
        Reload(force: true);
        Changed?.Invoke();
        FilterChanged?.Invoke();
    }

    public void StartSearch(string title, IReadOnlyList<string> tokens, IReadOnlyList<Found>? found = null)
    {
        if (Tab.Archive != null) DropArchive(Tab);
        Tab.Filter = MaskText.NormalizeTokens(tokens);
        Tab.FilterTitle = title;
        Tab.Search = true;
        _index = null;
        if (_quick.Length > 0)
        {
            _quick = "";
            QuickBox.Text = "";
            QuickBox.IsVisible = false;
        }
        // A search always shows the flat view; switching into it drops any cached tree.
        if (!Tab.Flat)
        {
            Tab.Flat = true;
            DropFlat();
            ShowView();
        }
        // The supplied results are copied into a new list. With null, Reload scans the tree
        // instead and filters it with ApplyFilter.
        Tab.Found = found != null ? [.. found] : null;
        Tab.Marked.Clear();
        Reload(force: true);
        Changed?.Invoke();
        FilterChanged?.Invoke();
    }

}
