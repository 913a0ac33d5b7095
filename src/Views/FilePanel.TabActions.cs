using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using PrivaVo.Core;

namespace PrivaVo.Views;

public partial class FilePanel : UserControl
{
    /// <summary>The pane's tab menu: opening a path, pinning, renaming, and the per-tab toggles.</summary>
    void TabMenuAt(Control button, TabState tab)
    {
        var fromClipboard = new MenuItem { Header = Lang.T("Открыть путь из буфера"), Icon = MenuIcon("folder-input") };
        fromClipboard.Click += async (_, _) =>
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip == null) return;
            // A missing clipboard text is passed on as an empty string.
            SetStray(Lang.T("Открыть путь из буфера"), await clip.TryGetTextAsync() ?? "");
        };

        var pin = new MenuItem { Header = Lang.T(tab.Pinned ? "Открепить" : "Закрепить"), Icon = MenuIcon(tab.Pinned ? "pin-off" : "pin") };
        pin.Click += (_, _) => TogglePin(tab);

        var rename = new MenuItem { Header = Lang.T("Переименовать…"), Icon = MenuIcon("pencil") };
        rename.Click += (_, _) => RenameTab(button, tab);

        var items = new List<object> { fromClipboard, new Separator(), pin, rename };

        if (tab.Title != "")
        {
            var fromDisk = new MenuItem { Header = Lang.T("Вернуть имя папки"), Icon = MenuIcon("undo-2") };
            fromDisk.Click += (_, _) => { tab.Title = ""; BuildTabs(); Changed?.Invoke(); };
            items.Add(fromDisk);
        }

        var drive = new MenuItem
        {
            Header = DriveLetter(tab).Length > 0 ? Lang.F("Имя диска в подписи: {0}|", DriveLetter(tab)) : Lang.T("Имя диска в подписи"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = tab.ShowDrive,
            IsEnabled = DriveLetter(tab).Length > 0,
        };
        drive.Click += (_, _) => { tab.ShowDrive = drive.IsChecked; BuildTabs(); Changed?.Invoke(); };
        items.Add(drive);

        // the marker offers itself on every kind of tab; on an archive it reads as one more way to tell lenses apart
        var menu = new ContextMenu { MinWidth = 0 };
        var swatches = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 3, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(12, 0, 0, 0) };
        AddSwatch("", null, Lang.T("Без метки"));
        foreach (var family in _library.Families)
        {
            var brush = FamilyBrush(family);
            // Families with no brush get no swatch.
            if (brush != null)
                AddSwatch(family.Id, brush, family.Title);
        }
        var marker = new MenuItem
        {
            Icon = MenuIcon("tag"),
            StaysOpenOnClick = true,
            Header = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = Lang.T("Метка"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    swatches,
                },
            },
        };
        items.Add(marker);
        items.Add(new Separator());

        var copyOut = new MenuItem { Header = Lang.T("Дублировать на соседнюю панель"), Icon = MenuIcon("copy") };
        copyOut.Click += (_, _) => { Copy(); PulseTab(); };
        items.Add(copyOut);
        // Moving the only tab away would leave this pane empty, so it needs at least two.
        var move = new MenuItem { Header = Lang.T("Переместить на соседнюю панель"), Icon = MenuIcon("arrow-left-right"), IsEnabled = _state.Tabs.Count > 1 };
        move.Click += (_, _) => { Move(); PulseTab(); };
        items.Add(move);

        items.Add(new Separator());
        var close = new MenuItem
        {
            Header = new DockPanel
            {
                LastChildFill = false,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Children =
                {
                    new TextBlock { Text = Lang.T("Удалить вкладку") },
                    new TextBlock { Text = "Ctrl+W", Opacity = 0.55, Margin = new Avalonia.Thickness(14, 0, 0, 0), [DockPanel.DockProperty] = Dock.Right },
                },
            },
            Icon = MenuIcon("x"),
            IsEnabled = !tab.Pinned && _state.Tabs.Count > 1,
        };
        close.Click += (_, _) => CloseTab(tab);
        items.Add(close);

        foreach (var mi in items.OfType<MenuItem>())
        {
            // A disabled item's icon is dimmed by hand so it fades along with its text.
            if (!mi.IsEnabled && mi.Icon is Control c) c.Opacity = 0.4;
        }

        menu.ItemsSource = items;
        menu.Open(button);

        // Кружок метки: щелчок ставит метку вкладке; без кисти — «без метки».
        void AddSwatch(string id, Avalonia.Media.IBrush? brush, string title)
        {
            var swatch = new Button
            {
                Width = 14, Height = 14, Padding = new Avalonia.Thickness(0), CornerRadius = new Avalonia.CornerRadius(7),
                Background = brush ?? Avalonia.Media.Brushes.Transparent, BorderThickness = new Avalonia.Thickness(tab.Marker == id ? 2 : 1),
                BorderBrush = Avalonia.Media.Brushes.Gray, Focusable = false,
            };
            ToolTip.SetTip(swatch, title);
            swatch.Click += (_, _) => { SetMarker(tab, id); menu.Close(); };
            swatches.Children.Add(swatch);
        }

        // Дубль или сама вкладка уходит на соседнюю панель (MainWindow ловит TabToOther).
        void Copy() => TabToOther?.Invoke(this, tab.Clone(), false);
        void Move() => TabToOther?.Invoke(this, tab, true);

        // Короткая вспышка вкладки, с которой ушла команда.
        void PulseTab()
        {
            button.Opacity = 0.4;
            Avalonia.Threading.DispatcherTimer.RunOnce(() => button.Opacity = 1, TimeSpan.FromMilliseconds(250));
        }
    }

    /// <summary>Путь, пришедший со стороны (из буфера обмена): папка открывается, файл — своей папкой
    /// с курсором на нём; не путь — сказать об этом под заголовком команды.</summary>
    void SetStray(string title, string text)
    {
        var path = ClipboardPath.Parse(text);
        if (Directory.Exists(path)) Navigate(path);
        else if (File.Exists(path)) Navigate(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        else
        {
            PlainStatus(title + ": " + (path == "" ? Lang.T("в буфере обмена нет пути") : Lang.F("такого пути нет: {0}", path)));
            return;
        }
        FocusList();
    }

    void RenameTab(Control button, TabState tab)
    {
        var name = TabCaption(tab);
        var prefix = DrivePrefix(tab);
        // editing starts without the drive, so there is no doubling to delete
        var box = new TextBox { Text = prefix.Length > 0 && name.StartsWith(prefix, StringComparison.Ordinal) ? name[prefix.Length..] : name, Width = 240 };
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = Lang.T("ПОДПИСЬ ВКЛАДКИ"), Classes = { "caption" } },
                    box,
                    new TextBlock { Text = Lang.T("Enter — сохранить, Esc — отмена. Пусто — снова имя папки."), Classes = { "note" } },
                },
            },
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // An empty result clears the custom caption, so the tab shows its folder name
                // again.
                tab.Title = (box.Text ?? "").Trim(); // whatever is left of the drive
                flyout.Hide();
                BuildTabs();
                Changed?.Invoke();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                flyout.Hide();
                e.Handled = true;
            }
        };
        flyout.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        flyout.ShowAt(button);
    }

    /// <summary>Where the dragged chip's centre is: its own grab plus the pointer's travel.</summary>
    Point DragCentre(Control button, Point pointer) =>
        button.Bounds.Center + (pointer - _dragStart);

    /// <summary>The slot under the cursor, counted among the tabs that stay put.</summary>
    int SlotAt(int from, Point centre)
    {
        var others = Tabs.Children.OfType<ToggleButton>()
            .Where(b => b.Tag is int i && i != from)
            .ToList();
        // With no other tabs to compare against, the tab keeps its place.
        if (others.Count == 0) return from;

        // Tabs may wrap onto several rows; the row nearest the dragged centre is picked first,
        // then the slot is found within it by X.
        var line = others.OrderBy(b => Math.Abs(b.Bounds.Center.Y - centre.Y)).First().Bounds.Center.Y;
        // Buttons within two pixels of that row's centre line count as the same row, tolerating
        // small layout differences.
        var row = others.Where(b => Math.Abs(b.Bounds.Center.Y - line) < 2).OrderBy(b => b.Bounds.X).ToList();
        var after = row.FirstOrDefault(b => centre.X < b.Bounds.Center.X);
        // Past the last button in the row, the slot is just after it rather than at the start of
        // the next row.
        var slot = after != null ? (int)after.Tag! : (int)row[^1].Tag! + 1;
        var tab = _state.Tabs[from];
        int lo = 0;
        // A pinned tab may only land inside the pinned stretch; hi is one past the last index a
        // pinned or ordinary tab may occupy, so three pinned tabs give a pinned drag a ceiling of
        // slot 3.
        int hi = (tab.Pinned ? _state.Tabs.Count(t => t.Pinned) - 1 : _state.Tabs.Count - 1) + 1;
        return Math.Clamp(slot, lo, hi);
    }

    void ShowGap(int from, int slot)
    {
        // Dropping at from or from + 1 leaves the tab where it is, so no gap is drawn for those
        // two slots.
        bool gap = slot != from && slot != from + 1;
        foreach (var b in Tabs.Children.OfType<ToggleButton>())
        {
            if (b.Tag is not int i || i == from) continue;
            bool after = gap && i == slot - 1, before = gap && i == slot;
            b.Classes.Set("dropafter", after);
            b.Classes.Set("dropbefore", before);
            b.RenderTransform = after ? new Avalonia.Media.TranslateTransform(-6, 0)
                : before ? new Avalonia.Media.TranslateTransform(6, 0) : null;
        }
    }

    void DropTab(int from, Point at)
    {
        _dragging = false;
        _dragIndex = -1;
        var dragged = Tabs.Children.OfType<ToggleButton>().FirstOrDefault(b => b.Tag is int i && i == from);
        int slot = dragged != null ? SlotAt(from, DragCentre(dragged, at)) : from;
        // Slots count gaps before removal, so a slot past the dragged tab shifts down by one once
        // it is taken out: dragging tab 1 to slot 4 puts it at index 3.
        int to = slot > from ? slot - 1 : slot;
        var tab = _state.Tabs[from];
        int pinned = _state.Tabs.Count(t => t.Pinned);

        if (to != from)
        {
            var active = Tab;
            _state.Tabs.RemoveAt(from);
            _state.Tabs.Insert(to, tab);
            // the pinned stretch stays contiguous: dragged into it means pinned, past it means unpinned
            if (!tab.Pinned && to < pinned) tab.Pinned = true;
            // The active tab is found again by reference, because removing and reinserting shifts
            // indices; tracking only the number would show a different tab.
            _state.ActiveTab = _state.Tabs.IndexOf(active);
            Changed?.Invoke();
        }
        BuildTabs();
    }

    /// <summary>Changes the shown tab. Each tab keeps its own root and selection; only what ON holds is shared.</summary>
    public void SwitchTab(int index)
    {
        if (index < 0 || index >= _state.Tabs.Count) return;
        _state.ActiveTab = index;
        ShowTab();
        Changed?.Invoke();
    }

    /// <summary>The neighbouring tab in either direction, wrapping around past the ends.</summary>
    public void NextTab(int step)
    {
        if (_state.Tabs.Count < 2) return;
        // Adding Count before the modulo keeps a step of -1 from the first tab non-negative, so it
        // wraps to the last.
        SwitchTab((_state.ActiveTab + step + _state.Tabs.Count) % _state.Tabs.Count);
    }

    /// <summary>Opens a new tab next to the shown one, on the same place and how-to.</summary>
    public void NewTab()
    {
        // a tab's filter belongs to that tab alone, it is not copied along with the place
        var tab = new TabState { Path = Tab.Path, Sort = Tab.Sort, Desc = Tab.Desc };
        // The new tab goes right after the shown one and becomes the active index before
        // reordering moves it.
        _state.Tabs.Insert(_state.ActiveTab + 1, tab);
        _state.ActiveTab++;
        NormalizeOrder(); // a pinned tab opened over the row drops into the pinned stretch
        // After NormalizeOrder the tab may sit elsewhere, so it is looked up by reference.
        SwitchTab(_state.Tabs.IndexOf(tab));
    }

    /// <summary>Closes the tab whose name was clicked: the last one stays, and so do pinned ones — unpin first.</summary>
    public void CloseTab(int index)
    {
        if (_state.Tabs.Count < 2 || index < 0 || index >= _state.Tabs.Count) return;
        if (_state.Tabs[index].Pinned) return;
        _state.Tabs.RemoveAt(index);
        // Removing a tab before the active one, or the active one at the end, shifts the active
        // index down by one, never below zero.
        if (_state.ActiveTab >= _state.Tabs.Count || index < _state.ActiveTab) _state.ActiveTab = Math.Max(0, _state.ActiveTab - 1);
        ShowTab();
        Changed?.Invoke();
    }

    void RefreshLibrary()
    {
        // The handler is detached while the items are replaced, so resetting the selection does
        // not count as a pick.
        LibraryBox.SelectionChanged -= OnLibraryPick;
        var items = _library.Items();
        var draft = DraftMasks?.Invoke();
        if (draft is { Count: > 0 })
        {
            items.Insert(0, new LibraryItem() { IsHeader = true, Title = Lang.T("НАБОР ИЗ MASKS") });
            // The draft entry is only offered when the MASKS field holds at least one mask, and it
            // always sits at the top under its header.
            items.Insert(1, new LibraryItem { Key = "draft", Title = MaskText.ToText(draft), Detail = Lang.T("то, что сейчас в поле MASKS"), Masks = draft.ToArray() });
        }
        LibraryBox.ItemsSource = items;
        LibraryBox.SelectedIndex = -1;
        LibraryBox.SelectionChanged += OnLibraryPick;
    }

    void OnLibraryPick(object? sender, SelectionChangedEventArgs e)
    {
        if (LibraryBox.SelectedItem is not LibraryItem item || item.IsHeader) return;
        // Clearing the selection is posted rather than done here, since changing it inside its own
        // change handler would re-enter this method; clearing lets the same entry be picked twice
        // in a row.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => LibraryBox.SelectedIndex = -1);
        var snap = item.Snapshot;
        if (snap != null)
        {
            // Raised before either restore path, so listeners can prepare for the state arriving.
            RestoreStarting?.Invoke();
            // a pair restores the layout too, and Apply would push it to the neighbour as well
            if (snap.IsPair) PairRequested?.Invoke(snap); else Apply(snap.Left);
        }
        else
        {
            SetFilter(item.Title, item.Masks);
            // the services sort by when a combination was last used, so picking one brings it forward
            if (item.Key.StartsWith("mask:")) MaskCache.RecordMask(item.Key[5..]);
            else if (item.Key.StartsWith("sel:") && item.Selection is { } sel)
                MaskCache.RecordSelection(sel.Include, sel.Exclude);
        }
        FocusList();
    }

    public void MarkByMasks(IEnumerable<string> masks)
    {
        var rules = Mask.Compile(masks);
        foreach (var row in _rows)
        {
            // Drive and parent rows are never marked.
            if (row.IsDrive || row.IsUp) continue;
            // An empty rule set marks nothing, and every row not hit is unmarked, so the marks
            // afterwards mirror the masks exactly.
            var hit = rules.Length > 0 && Mask.Matches(row.Name, rules);
            row.Checked = hit;
            // The row's tick and the tab's name set are kept in step, so switching tabs and back
            // restores the same marks.
            if (hit) Tab.Marked.Add(row.Name); else Tab.Marked.Remove(row.Name);
        }
        CountMarkedDirs();
    }

    /// <summary>The panel's remembered state, named apply slot and session.</summary>
    public PanelSnap Snap() => new()
    {
        Path = Tab.Path,
        // an archive has no file selection, its lens is the path
        Marked = Tab.Archive == null ? Tab.Marked.OrderBy(n => n).ToList() : [],
        NameOnly = Tab.NameOnly,
        ActiveTab = _state.ActiveTab,
        Tabs = _state.Tabs.Select(t => new TabSnap
        {
            Path = t.Path,
            Marked = t.Archive == null ? t.Marked.OrderBy(n => n).ToList() : [],
            NameOnly = t.NameOnly,
            Sort = t.Sort,
            Desc = t.Desc,
            Title = t.Title,
            Pinned = t.Pinned,
            Filter = t.Filter.ToList(),
            FilterTitle = t.FilterTitle,
            ShowDrive = t.ShowDrive,
            Marker = t.Marker,
        }).ToList(),
    };

    void SetView(bool nameOnly)
    {
        Tab.NameOnly = nameOnly;
        ShowView();
        Changed?.Invoke();
        FocusList();
    }

    void ShowView()
    {
        // The first two columns stay in both views; only the rest hide in name-only mode.
        for (int col = 2; col < List.Columns.Count; col++)
            List.Columns[col].IsVisible = !Tab.NameOnly;
        DetailView.IsChecked = !Tab.NameOnly;
        SimpleView.IsChecked = Tab.NameOnly;
        FlatView.IsChecked = Tab.Flat;
    }
}
