/*
 * Builds and wires one file panel. The constructor connects buttons, keys, pointer, drag-and-drop
 * and sorting events to the class's other methods, and starts a two-second drive poll. Init must
 * run next: it binds the shared panel state, palette and mask library, repairs the saved tabs and
 * shows the active one. ShowTab then rebuilds the view from that state. The remaining members are
 * panel actions: removing the Mark of the Web on Windows, copying names, jumping to a clipboard
 * path, launching a terminal and cutting a see-through hole for glass mode. These actions share
 * _rows, the current tab and the status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Runtime.InteropServices;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>One file panel: tabs, path bar, mask filter, file list with marks and colors.</summary>
public partial class FilePanel : UserControl
{
    PanelState _state = new();
    RowPalette _palette = new();
    MaskLibrary _library = new();
    List<FileRow> _rows = [];
    string _signature = "";
    /// <summary>
    /// Coalesces bursts of reload requests. Each tick stops the timer, so one burst gives at most
    /// one reload, fired 300 ms after the timer was last started.
    /// </summary>
    readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Text key of the last plate and hole rectangles. CutHole compares against it and rebuilds the
    /// clip only when the key changes.
    /// </summary>
    string _glassAt = "";
    string _flatRoot = "";
    string _flatScanning = "";
    string _indexing = "";
    /// <summary>
    /// -1 in both lasso ends means no lasso drag is in progress.
    /// </summary>
    int _lassoFrom = -1;
    int _lassoTo = -1;
    string _quick = "";
    /// <summary>
    /// Keyed case-insensitively, so paths differing only in letter case share one entry.
    /// </summary>
    readonly Dictionary<string, long> _dirSizes = new(StringComparer.OrdinalIgnoreCase);
    readonly DispatcherTimer _drivePoll = new() { Interval = TimeSpan.FromSeconds(2) };
    string _driveSet = "";
    int _dragIndex = -1;

    public FilePanel()
    {
        InitializeComponent();
        UpButton.Click += (_, _) => Up();
        BackButton.Click += (_, _) => { GoBack(); FocusList(); };
        ForwardButton.Click += (_, _) => { GoForward(); FocusList(); };
        InvertButton.Click += (_, _) => { InvertMarks(); FocusList(); };
        FlatView.Click += (_, _) => { ToggleFlat(); FocusList(); };
        ReloadButton.Click += (_, _) => ReloadNow();
        DetailView.Click += (_, _) => SetView(false);
        SimpleView.Click += (_, _) => SetView(true);
        SavePanelButton.Click += (_, _) => SnapshotDialog.Save(SavePanelButton, _library, new Snapshot { Left = Snap() }, PlainStatus, FocusList);
        SaveBothButton.Click += (_, _) => SaveBothRequested?.Invoke(SaveBothButton);
        ImportButton.Click += (_, _) => ImportMenu();
        NewFileButton.Click += (_, _) => NewFileRequested?.Invoke(this, NewFileButton);
        DrivesButton.Click += (_, _) => { Navigate(Listing.Top); FocusList(); };
        DriveMenuButton.Click += (_, _) => { DriveMenuButton.IsChecked = false; OpenDriveMenu(); };
        // Every keystroke in the quick filter re-filters the list while keeping the current
        // selection.
        QuickBox.TextChanged += (_, _) => { _quick = QuickBox.Text ?? ""; Reload(keepSelection: true); };
        // Registered as a tunnel handler so Escape, Enter and Down reach the panel before the text
        // box consumes them.
        QuickBox.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape) { CloseQuickFilter(); e.Handled = true; return; }
            if (e.Key is Key.Enter or Key.Down) { FocusList(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);

        // scroll tabs only when there are more than fit
        TabScroller.PointerWheelChanged += (_, e) =>
        {
            if (!TabScroll) return;
            // Vertical wheel delta moves the strip sideways, 60 px per unit, clamped at 0.
            // Example: offset 100, Delta.Y = 1 gives 40; Delta.Y = -1 gives 160.
            TabScroller.Offset = new Vector(Math.Max(0, TabScroller.Offset.X - e.Delta.Y * 60), 0);
            e.Handled = true;
        };
        // Layout passes fire often, which is why CutHole returns early when nothing has moved.
        Frame.LayoutUpdated += (_, _) => { if (_glass) CutHole(); };

        // alternating file rows
        List.LoadingRow += (_, e) => e.Row.Classes.Set("odd", e.Row.Index % 2 == 1);

        MaskApply.Click += (_, _) => ApplyMask(false);
        MaskAdd.Click += (_, _) => ApplyMask(true);
        MaskClear.Click += (_, _) => { MaskBox.Text = ""; ApplyMask(false); };
        MaskBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyMask(false); e.Handled = true; } };
        FilterClear.Click += (_, _) => { ClearFilter(); FocusList(); };
        LibraryBox.DropDownOpened += (_, _) => RefreshLibrary();
        LibraryBox.SelectionChanged += OnLibraryPick;
        // pin/… buttons live inside the combo — handle their clicks here
        LibraryBox.AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Only buttons carrying a LibraryItem in Tag are handled. An edit button with a
            // snapshot closes the drop-down before opening the editor. Any other such button
            // toggles the pin, if the item allows pinning.
            if (e.Source is Button button && button.Tag is LibraryItem item)
            {
                if (button.Classes.Contains("edit") && item.Snapshot is { } snapshot)
                {
                    LibraryBox.IsDropDownOpen = false;
                    SnapshotDialog.Edit(LibraryBox, _library, snapshot, PlainStatus, FocusList);
                }
                else if (item.CanPin) _library.TogglePin(item.Key);
                // Marking the click handled keeps it from travelling further up from the combo.
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);

        List.AddHandler(InputElement.KeyDownEvent, OnListKey, RoutingStrategies.Tunnel);
        // The final true receives pointer events even after the grid has handled them, so lasso
        // and right-click still see every press, move and release.
        List.AddHandler(InputElement.PointerPressedEvent, LassoStart, RoutingStrategies.Tunnel, true);
        List.AddHandler(InputElement.PointerMovedEvent, LassoMove, RoutingStrategies.Tunnel, true);
        List.AddHandler(InputElement.PointerReleasedEvent, LassoEnd, RoutingStrategies.Tunnel, true);
        List.AddHandler(InputElement.PointerReleasedEvent, OnRightClick, RoutingStrategies.Tunnel, true);
        DragDrop.SetAllowDrop(List, true);
        List.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        List.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        List.DoubleTapped += (_, _) => EnterCurrent();
        List.Sorting += OnSorting;

        // ".." column header: a jump to the drive root
        var rootButton = new Button
        {
            Classes = { "rootjump" }, Focusable = false,
            Content = new Avalonia.Controls.Shapes.Path
            {
                Classes = { "icon" }, Data = Geometry.Parse("M 2.8,0.8 L 7.2,9.2"),
            },
        };
        Tip(rootButton, "В корень диска.");
        rootButton.Click += (_, _) => { GoRoot(); FocusList(); };
        List.Columns[0].Header = rootButton;
        // A press in the first column flips the mark of an ordinary row. The ".." row and drive
        // rows are ignored.
        List.CellPointerPressed += (_, e) =>
        {
            if (e.Column != List.Columns[0]) return;
            if (e.Row.DataContext is FileRow { IsUp: false, IsDrive: false } row) Flip(row);
        };

        // Focus or any press anywhere in the panel, handled or not, reports this panel as the
        // active one.
        AddHandler(InputElement.GotFocusEvent, (_, _) => Activated?.Invoke(this), RoutingStrategies.Bubble);
        AddHandler(InputElement.PointerPressedEvent, (_, _) => Activated?.Invoke(this), RoutingStrategies.Tunnel, true);
        // mouse back/forward buttons, like a browser
        AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // XButton1 and XButton2 are the mouse's back and forward side buttons.
            var properties = e.GetCurrentPoint(this).Properties;
            if (properties.IsXButton1Pressed) { GoBack(); e.Handled = true; }
            else if (properties.IsXButton2Pressed) { GoForward(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);

        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            if (Busy) return;                           // fs events keep coming during the scan itself
            // A stale deep state or a flat tab forces a full ReloadNow. Otherwise a plain Reload
            // runs, without keeping the selection.
            if (_deepStale || Tab.Flat) { _deepStale = false; ReloadNow(); }
            else Reload(keepSelection: false);
        };
        _drivePoll.Tick += (_, _) =>
        {
            // An empty _driveSet skips the check. A rebuild happens only when the drive set string
            // differs from the remembered one; the listing reloads only if the panel is showing
            // the drive list and is not busy.
            if (_driveSet.Length == 0 || DriveSet() == _driveSet) return;
            BuildDrives();
            if (Tab.Path == Listing.Top && !Busy) Reload(keepSelection: true);
        };
        _drivePoll.Start();
    }

    static void Tip(Control control, string text) => ToolTip.SetTip(control, Lang.T(text));

    public void Init(PanelState state, RowPalette palette, MaskLibrary library)
    {
        Lang.Follow(Status);
        Lang.Follow(FilterText);
        _state = state;
        _palette = palette;
        _library = library;
        _library.Changed += RefreshLibrary;
        RefreshLibrary();
        // Guarantees at least one tab, so the Clamp upper bound below is never negative.
        if (_state.Tabs.Count == 0) _state.Tabs.Add(new TabState { Path = Listing.Top });
        // An out-of-range saved index is pulled into range, e.g. 5 with two tabs becomes 1.
        _state.ActiveTab = Math.Clamp(_state.ActiveTab, 0, _state.Tabs.Count - 1);
        NormalizeOrder();
        foreach (var tab in _state.Tabs)
            if (tab.Path != Listing.Top && !Directory.Exists(tab.Path)) tab.Path = Listing.Top;
        BuildDrives();
        ShowTab();
    }

    /// <summary>Language switched: everything built in code is redrawn, the paths stay.</summary>
    public void Relocalize()
    {
        // Rebuilds every code-built part in the new language. Reload keeps the selection, so the
        // cursor does not jump.
        BuildDrives();
        BuildTabs();
        BuildCrumbs();
        UpdateSortHeaders();
        RefreshLibrary();
        Reload(keepSelection: true);
        Lang.Walk(this);
    }

    public void SetPalette(RowPalette palette) { _palette = palette; Reload(keepSelection: true); }

    /// <summary>Removes the Mark of the Web from the marked files by deleting their
    /// Zone.Identifier stream.</summary>
    public void Unblock()
    {
        // On other systems the call does nothing.
        if (!OperatingSystem.IsWindows()) return;
        if (InArchive)
        {
            PlainStatus("разблокировать можно файлы на диске, а не в архиве");
            return;
        }
        // The ".." row and drive rows are dropped. Folders are counted only to be reported as
        // skipped.
        var picked = Selection().Where(r => !r.IsUp && !r.IsDrive).ToList();
        var skippedDirs = picked.Count(r => r.IsDir);
        var rows = picked.Where(r => !r.IsDir).ToList();
        if (rows.Count == 0)
        {
            PlainStatus(skippedDirs > 0 ? "разблокировать можно файлы, папки пропускаются" : "выделите файлы, которые нужно разблокировать");
            return;
        }
        var done = 0;
        var already = 0;
        var faults = new List<string>();
        foreach (var row in rows)
        {
            // Rows without FullPath are taken as names inside the current tab folder.
            var path = row.FullPath != "" ? row.FullPath : Path.Combine(Tab.Path, row.Name);
            // Extended-length prefix for the delete. Example: "C:\a.txt" becomes "\\?\C:\a.txt",
            // and "\\srv\share\a.txt" becomes "\\?\UNC\srv\share\a.txt".
            var prefix = path.StartsWith(@"\\") ? @"\\?\UNC\" + path[2..] : @"\\?\" + path;
            if (DeleteFileW(prefix + ":Zone.Identifier")) done++;
            else
            {
                int error = Marshal.GetLastWin32Error();
                // Win32 codes 2 and 3 are file-not-found and path-not-found. A missing stream
                // means the file was already unblocked, so it is not an error.
                if (error is 2 or 3) already++;
                else faults.Add(row.Name + ": " + new System.ComponentModel.Win32Exception(error).Message);
            }
        }
        // Every fault is logged, but the status line lists only the first two.
        foreach (var fault in faults) JobRunner.Log("[РАЗБЛОКИРОВКА] " + fault);
        var message = Lang.F("разблокировано {0} · уже без блокировки {1} · ошибок {2}", done, already, faults.Count);
        if (skippedDirs > 0) message += " · " + Lang.F("папок пропущено {0}", skippedDirs);
        if (faults.Count > 0) message += " · " + string.Join(" · ", faults.Take(2));
        PlainStatus(message);
    }

    /// <summary>Names or full paths of the marked rows, one per line.</summary>
    public async void CopyNames(bool full)
    {
        var rows = Selection();
        if (rows.Count == 0) { PlainStatus("ничего не отмечено"); return; }
        // Full mode trims a trailing separator, so "D:\Work\" is copied as "D:\Work". Otherwise
        // only the bare names are copied.
        var text = string.Join(Environment.NewLine, rows.Select(r =>
            full ? Path.TrimEndingDirectorySeparator(r.FullPath != "" ? r.FullPath : Path.Combine(Tab.Path, r.Name)) : r.Name));
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(text);
        PlainStatus(Lang.F(full ? "в буфере путей: {0}" : "в буфере имён: {0}", rows.Count));
        FocusList();
    }

    /// <summary>Navigates to the path in the clipboard — from any program, not necessarily this
    /// one: a file opens its folder with the cursor on it.</summary>
    public async Task<string?> OpenClipboardPath()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        var text = clipboard == null ? null : await clipboard.TryGetTextAsync();
        var path = ClipboardPath.Parse(text);
        if (path == "") return Lang.T("в буфере обмена нет пути");
        // A folder opens directly. A file opens its parent folder with the cursor placed on the
        // file.
        if (Directory.Exists(path)) { Navigate(path); FocusList(); return null; }
        if (!File.Exists(path) || Path.GetDirectoryName(path) is not { } folder)
            return Lang.F("такого пути нет: {0}", path);
        var file = Path.GetFileName(path);
        Navigate(folder, file);
        FocusList();
        if (Visible(file)) return null;
        // visible on disk but not in the table — name the filter, not some other failure
        var filtered = Filtered || _quick.Length > 0;
        if (_quick.Length > 0) { _quick = ""; QuickBox.Text = ""; QuickBox.IsVisible = false; }
        if (Filtered) ClearFilter();
        Reload(keepSelection: true, select: file);
        FocusList();
        if (Visible(file)) return filtered ? Lang.F("фильтр снят, чтобы показать файл: {0}", file) : null;
        // Once the filters are cleared, a file that is still invisible is explained as hidden or
        // system when hidden files are off, or else reported generically.
        if (!Listing.ShowHidden && (File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System)) != 0)
            return Lang.F("файл скрытый, он не показан — показать скрытые: Ctrl+H · {0}", file);
        return Lang.F("файл не показан: {0}", file);
    }

    /// <summary>The row with the cursor.</summary>
    public FileRow? CursorRow => List.SelectedItem as FileRow;

    /// <summary>Opens a terminal here: in the folder under the cursor, the folder itself, or — for
    /// a file — the file's own folder.</summary>
    void OpenTerminal()
    {
        if (List.SelectedItem is not FileRow row) return;
        // On the drive list, only a drive row gives a folder to start in.
        if (Tab.Path == Listing.Top && !row.IsDrive) return;            // list of drives: nowhere to cd
        if (InArchive) { PlainStatus("терминал — в папке на диске, а не в архиве"); return; }
        // ".." opens in the current folder. Folders, drives and ".." are passed as folders;
        // anything else is passed as a file.
        StartTerminal(row.IsUp ? Tab.Path : row.FullPath, row.IsDir || row.IsDrive || row.IsUp, row.Name);
    }

    /// <summary>A terminal in the folder this panel shows, cursor on ".." or not.</summary>
    public void OpenTerminalHere()
    {
        if (InArchive) { PlainStatus("терминал — в папке на диске, а не в архиве"); return; }
        if (!InFolder) { PlainStatus("терминал — в папке, а не на списке дисков"); return; }
        StartTerminal(Tab.Path, true, Tab.Path);
    }

    void StartTerminal(string target, bool folder, string name)
    {
        try
        {
            // Terminal.For turns the target into a plan: the executable, its arguments, the
            // working directory, and whether a file is run inside it.
            var plan = Terminal.For(target, folder, Terminal.WindowsTerminal(), Terminal.Shell(),
                Path.Combine(Paths.State, "terminal"));
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(plan.File, plan.Args)
            { WorkingDirectory = plan.Start, UseShellExecute = false });
            // The status names the file when the plan runs it, otherwise the folder the terminal
            // opened in.
            PlainStatus(plan.Runs ? Lang.F("запущено в терминале: {0}", name) : Lang.F("терминал: {0}", plan.Dir));
        }
        catch (Exception error) { PlainStatus("терминал не запустился: " + error.Message); }
    }

    public Control ListArea => List;

    /// <summary>In transparent mode the area where the file list is becomes a
    /// hole in the frame's plate — the background shows through unchanged. The hole
    /// is that area in the plate's coordinates.</summary>
    public void SetGlassHole(bool on)
    {
        _glass = on;
        Frame.Classes.Set("glass", on);
        // Glass mode shows the inner plate. Turning it off drops the clip and clears the cache, so
        // the next enable recomputes it.
        FrameFill.IsVisible = on;        // second plate, inside the frame
        if (on) CutHole(); else { FrameFill.Clip = null; _glassAt = ""; }
    }

    /// <summary>The clip is the plate minus the hole — recomputed only when the
    /// plate or the hole actually moved; the clip object stays stable between
    /// those moments.</summary>
    void CutHole()
    {
        // Without a translation between the list and the plate, such as before layout, no hole is
        // cut.
        if (List.TranslatePoint(new Point(0, 0), FrameFill) is not { } origin) return;
        var plate = new Rect(FrameFill.Bounds.Size);
        var hole = new Rect(origin, List.Bounds.Size);
        var at = plate + "|" + hole;
        if (at == _glassAt) return;
        _glassAt = at;
        // Exclude keeps the plate area outside the list's rectangle, so the list area shows
        // through.
        FrameFill.Clip = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(plate), new RectangleGeometry(hole));
    }

    public void SetActive(bool active)
    {
        Frame.Classes.Set("active", active);
        List.Classes.Set("idle", !active);
    }

    public void FocusList()
    {
        List.Focus();
        // When nothing is selected, focus also puts the cursor on the first row.
        if (List.SelectedIndex < 0 && _rows.Count > 0) List.SelectedIndex = 0;
    }

    void ShowTab()
    {
        // Cleared before the reload so the new tab's listing is not compared with the previous
        // tab's signature.
        _signature = "";
        UpdateTravel();
        ShowView();
        Reload(keepSelection: false);
        RefreshTabs();
        UpdateSortHeaders();
    }

    /// <summary>Leaf-only refresh: same number of tabs → update in place; a different count → rebuild.</summary>
    void RefreshTabs()
    {
        var buttons = Tabs.Children.OfType<ToggleButton>().ToList();
        if (buttons.Count != _state.Tabs.Count) { BuildTabs(); return; }
        foreach (var button in buttons)
        {
            // Each button's Tag holds its tab index. A missing or out-of-range index falls back to
            // a full rebuild.
            if (button.Tag is not int index || index >= _state.Tabs.Count) { BuildTabs(); return; }
            button.IsChecked = index == _state.ActiveTab;
            button.Content = TabFace(button, _state.Tabs[index], index == _state.ActiveTab);
        }
        ShowActiveTab();
    }
}
