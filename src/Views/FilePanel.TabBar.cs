/*
 * Sizes the file-list columns from the current font and maps list keys to panel commands. It also
 * builds the drive bar and the folder-tab strip, with tab dragging, pinning and colour markers,
 * and keeps their checked states matched to the active tab. Tab state lives in `_state.Tabs` and
 * its `ActiveTab` index. Pinning and adopting tabs reorder that list through `NormalizeOrder`.
 * `BuildTabs` then recreates every tab button, and most tab edits raise `Changed` afterwards. Each
 * button captures its list index, so the strip must be rebuilt whenever the list changes, or
 * handlers act on the wrong slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>
/// TC-style file panel: drive bar, folder tabs and the file list.
/// </summary>
public partial class FilePanel : UserControl
{
    /// <summary>Клетки не рисовались, пока их не перемерять при смене шрифта.</summary>
    public void SetFontStep(int step)
    {
        const double StockSize = 12;
        IResourceDictionary? resources = Application.Current?.Resources;
        // Uses the `FontPanel` and `FontGrid` application resources when present and of the right
        // type; otherwise it falls back to size 12 and the default family.
        double size = resources != null && resources.TryGetResource("FontPanel", null, out object? panel)
            && panel is double fontPanel ? fontPanel : StockSize;
        FontFamily family = resources != null && resources.TryGetResource("FontGrid", null, out object? grid)
            && grid is FontFamily fontGrid ? fontGrid : FontFamily.Default;
        var face = new Typeface(family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        double Text(string text) => new FormattedText(text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, face, size, null).WidthIncludingTrailingWhitespace;
        // A column is as wide as the wider of its sample text plus 20 and its header plus a sort
        // arrow plus 30, rounded up. For example, a 50.3 sample and a 40 header give max(70.3,
        // 70), which becomes 71. The arrow is measured even when the column is unsorted, so the
        // header never clips when it gains one.
        double Column(string sample, int index) =>
            Math.Ceiling(Math.Max(Text(sample) + 20, Text(Lang.T(ColumnTitles[index]) + " ▲") + 30));
        // Only columns 2 to 5 get font-derived widths, each from a sample string. The size
        // column's sample depends on whether exact byte counts are shown.
        List.Columns[2].Width = new DataGridLength(Column("appimage", 2));
        List.Columns[3].Width = new DataGridLength(Column("00.00.0000", 3));
        List.Columns[4].Width = new DataGridLength(Column("00:00", 4));
        List.Columns[5].Width = new DataGridLength(Column(Format.ExactBytes
            ? "000 000 000 000" : "0 000 MB", 5));
        // Column widths change the panel's needed width, so listeners are told to re-query
        // `RequiredWidth`.
        WidthNeedChanged?.Invoke();
    }

    void OnListKey(object? sender, KeyEventArgs e)
    {
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Case order matters: `Enter` with Alt+Shift, then with Ctrl, must come before plain
        // `Enter`. Alt+Left and Alt+Right must come before plain Left and Right, and Shift+Space
        // before Space, or the plain cases would catch them.
        switch (e.Key)
        {
            case Key.Back:
                Up();
                e.Handled = true;
                break;
            case Key.Enter when alt && shift:
                CountAllDirs();
                e.Handled = true;
                break;
            case Key.Enter when ctrl:
                OpenTerminal();
                e.Handled = true;
                break;
            case Key.Enter:
                EnterCurrent();
                e.Handled = true;
                break;
            case Key.Left when alt:
                GoBack();
                e.Handled = true;
                break;
            case Key.Right when alt:
                GoForward();
                e.Handled = true;
                break;
            // The `when` guard covers both keys, so on an empty list Home and Left stay unhandled
            // and keep their default behaviour.
            case Key.Home or Key.Left when _rows.Count > 0:
                List.SelectedIndex = 0;
                List.ScrollIntoView(_rows[0], null);
                e.Handled = true;
                break;
            case Key.End or Key.Right when _rows.Count > 0:
                List.SelectedIndex = _rows.Count - 1;
                List.ScrollIntoView(_rows[^1], null);
                e.Handled = true;
                break;
            case Key.Space when shift:
                ShowBytes();
                e.Handled = true;
                break;
            case Key.Space or Key.Insert:
                MarkAndStep();
                e.Handled = true;
                break;
            case Key.R when ctrl:
                ReloadNow();
                e.Handled = true;
                break;
            case Key.T when ctrl:
                NewTab();
                e.Handled = true;
                break;
            case Key.W when ctrl:
                CloseTab(_state.ActiveTab);
                e.Handled = true;
                break;
            case Key.A when ctrl:
                MarkAll();
                e.Handled = true;
                break;
            case Key.P when ctrl && shift:
                CopyNames(true);
                e.Handled = true;
                break;
            case Key.N when ctrl && shift:
                CopyNames(false);
                e.Handled = true;
                break;
            case Key.B when ctrl:
                ToggleFlat();
                e.Handled = true;
                break;
            case Key.Multiply:
                InvertMarks();
                e.Handled = true;
                break;
            // Both the menu key and Shift+F10 open the shell menu for the selected row. It is
            // placed at a fixed offset from the list's top-left, converted to screen coordinates.
            case Key.Apps:
            case Key.F10 when shift:
                if (List.SelectedItem is FileRow target)
                    ShowShellMenu(target, List.PointToScreen(new Point(60, 40)));
                e.Handled = true;
                break;
        }
    }

    /// <summary>Клавиша команды окна — для подсказок панели.</summary>
    static string Cmd(string name) => name switch { "Copy" => "F5", _ => name };

    /// <summary>Shift+Space: точный вес отмеченного (или строки под курсором) в байтах — внизу панели.</summary>
    void ShowBytes()
    {
        var rows = Selection();
        long bytes = rows.Sum(r => r.Bytes);
        // Groups digits with spaces, so 1234567 bytes shows as "1 234 567".
        PlainStatus(Lang.F("{0} байт · объектов {1}", bytes.ToString("#,0", new NumberFormatInfo { NumberGroupSeparator = " " }), rows.Count));
    }

    void MarkAll()
    {
        // Если отмечено всё — снимаем, иначе — все файлы и папки (.. - нет).
        bool all = _rows.Where(r => !r.IsDrive && !r.IsUp).All(r => r.Checked);
        foreach (FileRow row in _rows.Where(r => !r.IsDrive && !r.IsUp))
        {
            row.Checked = !all;
            // Keeps the tab's `Marked` name set in step with each row's check box.
            if (row.Checked) Tab.Marked.Add(row.Name); else Tab.Marked.Remove(row.Name);
        }
        CountMarkedDirs();
    }

    void OnSorting(object? sender, DataGridColumnEventArgs e)
    {
        // Marking the event handled stops the grid's own sorting; ordering comes from the tab
        // state and `Reload`.
        e.Handled = true;
        // A column with no key in `ColumnKeys` is not sortable and the click is ignored.
        if (ColumnKeys[List.Columns.IndexOf(e.Column)] is not { } sort) return;
        // Clicking the current sort column flips the direction; a different column starts
        // ascending. For example, Name ascending then clicking Name gives descending, and clicking
        // Size then gives Size ascending.
        if (Tab.Sort == sort) Tab.Desc = !Tab.Desc;
        else { Tab.Sort = sort; Tab.Desc = false; }
        UpdateSortHeaders();
        Reload(true);
        Changed?.Invoke();
    }

    void UpdateSortHeaders()
    {
        // Bounded by both lists, so columns beyond `ColumnKeys` keep their headers.
        for (int i = 0; i < List.Columns.Count && i < ColumnKeys.Length; i++)
        {
            if (ColumnKeys[i] is not { } key) continue;
            List.Columns[i].Header = key == Tab.Sort
                ? Lang.T(ColumnTitles[i]) + (Tab.Desc ? " ▼" : " ▲")
                : Lang.T(ColumnTitles[i]);
        }
    }

    /// <summary>
    /// On Windows this is the logical drive list joined with commas; on other systems it is always
    /// empty.
    /// </summary>
    static string DriveSet() => OperatingSystem.IsWindows()
        ? string.Join(",", Environment.GetLogicalDrives()) : "";

    void BuildDrives()
    {
        _driveSet = DriveSet();
        Drives.Children.Clear();
        foreach (Source source in Listing.Sources())
        {
            // The button's `Tag` holds the source root, which both its click and
            // `UpdateDriveChecks` read back.
            var button = new ToggleButton { Content = source.Label, Tag = source.Root };
            button.Classes.Add("switch");
            Tip(button, source.Tip + "\nЩелчок — последняя открытая папка на этом диске, как в TC.");
            button.Click += (_, _) => { GoDrive((string)button.Tag!); FocusList(); };
            Drives.Children.Add(button);
        }
        UpdateDriveChecks();
        WidthNeedChanged?.Invoke();
    }

    public event Action? WidthNeedChanged;

    /// <summary>Наибольшая полоса, которую панель может получить без стрелок.</summary>
    public double RequiredWidth()
    {
        double Need(Control control)
        {
            // Measuring with infinite space yields each bar's unconstrained width rather than what
            // the current layout allows.
            control.Measure(Size.Infinity);
            return control.DesiredSize.Width;
        }
        double inGroup = Need(ToolsLeft) + Need(LibraryBar);
        double inLine = Need(DriveRow);
        // Takes the wider of the tool group and the drive row, then adds a fixed 30. For example,
        // 300 and 280.4 give 330.
        return Math.Ceiling(Math.Max(inGroup, inLine) + 4 * 2 + 4 * 2 + 1 * 2 + 6 * 2);
    }

    void GoRoot()
    {
        // In drive view there is no root.
        if (Tab.Path == "") return;
        // `GetPathRoot` gives, for example, "C:\" for "C:\Work" or "/" for "/home/x". An empty or
        // null root means no navigation.
        if (Path.GetPathRoot(Tab.Path) is { Length: > 0 } root) Navigate(root);
    }

    /// <summary>
    /// Drive bar means "yes, this root in the current tab": derived from
    /// the path, so back/forward and switching tabs keep it in sync.
    /// </summary>
    void UpdateDriveChecks()
    {
        string root = Tab.Path != "" ? Path.GetPathRoot(Tab.Path) ?? "" : "";
        // The drives-list button is checked only while the tab shows `Listing.Top`.
        DrivesButton.IsChecked = Tab.Path == Listing.Top;
        foreach (ToggleButton button in Drives.Children.OfType<ToggleButton>())
        {
            string tag = (string)button.Tag!;
            // On Windows a drive is checked when its root matches the path's root, ignoring case.
            // Elsewhere a button is checked on its exact path or a path below it. The added "/"
            // keeps "/media/usb2" from checking "/media/usb", and "/" itself is checked only when
            // the path is exactly "/".
            button.IsChecked = OperatingSystem.IsWindows()
                ? string.Equals(tag, root, StringComparison.OrdinalIgnoreCase)
                : Tab.Path == tag || tag != "/" && Tab.Path.StartsWith(tag + "/");
        }
    }

    /// <summary>A named tab keeps the exact note the user typed.</summary>
    static string TabCaption(TabState tab)
    {
        if (tab.Title != "") return DrivePrefix(tab) + tab.Title;
        if (tab.Path == "") return Lang.T("ДИСКИ");
        // Trailing separators are trimmed so "C:\Work\" yields "Work". A bare root such as "C:\"
        // has no file name, so the caption falls back to "C:" without a drive prefix.
        string name = Path.GetFileName(tab.Path.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(name) ? tab.Path.TrimEnd('\\') : DrivePrefix(tab) + name;
    }

    /// <summary>Drive letter of the tab's path, or empty.</summary>
    static string DriveLetter(TabState tab)
    {
        string? root = Path.GetPathRoot(tab.Path);
        // Only a three-character root with a colon second, such as "c:\", gives a letter ("C").
        // "/" and longer roots give empty.
        return root is { Length: 3 } && root[1] == ':' ? root[..1].ToUpperInvariant() : "";
    }

    static string DrivePrefix(TabState tab)
        => tab.ShowDrive && DriveLetter(tab) is { Length: > 0 } letter ? letter + "|" : "";

    /// <summary>Pinned tabs stay together at the left edge.</summary>
    void NormalizeOrder()
    {
        TabState active = Tab;
        // A stable split: pinned tabs first, unpinned after, each group keeping its relative
        // order.
        var ordered = _state.Tabs.Where(t => t.Pinned)
            .Concat(_state.Tabs.Where(t => !t.Pinned)).ToList();
        _state.Tabs.Clear();
        _state.Tabs.AddRange(ordered);
        // The active tab is found again by reference, so the same tab stays active after
        // reordering.
        _state.ActiveTab = _state.Tabs.IndexOf(active);
    }

    public void ApplyTabOptions()
    {
        // With scrolling off, any leftover scroll offset is cleared so the first tab is not
        // hidden.
        if (!TabScroll) TabScroller.Offset = new Vector(0, 0);
        BuildTabs();
    }

    static object TabContent(string caption)
    {
        // A zero or negative limit means the caption is shown in full; otherwise it is cut with an
        // ellipsis at `TabMaxWidth`.
        if (TabMaxWidth <= 0) return caption;
        return new TextBlock { Text = caption, MaxWidth = TabMaxWidth,
            TextTrimming = TextTrimming.CharacterEllipsis };
    }

    /// <summary>При прокрутке держим активную вкладку на виду.</summary>
    void ShowActiveTab()
    {
        if (!TabScroll) return;
        if (Tabs.Children.OfType<ToggleButton>().FirstOrDefault(b => b.IsChecked == true)
            is { } active)
            Dispatcher.UIThread.Post(() => active.BringIntoView(), DispatcherPriority.Background);
    }

    void BuildTabs()
    {
        // При обычном режиме закладки не выкатываются за правый край.
        TabScroller.HorizontalScrollBarVisibility = TabScroll
            ? Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden
            : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        Tabs.Children.Clear();
        TabAddHost.Children.Clear();
        bool hasPinned = _state.Tabs.Any(t => t.Pinned);
        for (int i = 0; i < _state.Tabs.Count; i++)
        {
            // A per-iteration copy, so each handler closes over its own tab's index.
            int index = i;
            TabState tab = _state.Tabs[i];
            // Закреплённые держатся слева, остальные отделяются вертикальной
            // линией. Если всё уже закреплено, её не рисуют.
            if (hasPinned && !tab.Pinned
                && (i == 0 || _state.Tabs[i - 1].Pinned))
                Tabs.Children.Add(new Border { Classes = { "vsep" } });
            var button = new ToggleButton{IsChecked=i==_state.ActiveTab};
            button.Classes.Add("switch");
            button.Tag = index;
            button.Content=TabFace(button,tab,i==_state.ActiveTab);
            if(tab.Pinned) button.Classes.Add("pinned");
            Tip(button, (tab.Path == "" ? "Список дисков" : tab.Path)
                + (tab.Title != "" ? "\nСвоя подпись вкладки; папка не переименована." : "")
                + (TabMenu
                    ? (tab.Pinned
                        ? "\nЗакреплена: не закрывается, уход из папки открывает новую вкладку."
                        : "\nДвойной щелчок — закрыть.")
                        + "\nПравая кнопка — меню: закрепить, переименовать."
                    : (tab.Pinned
                        ? "\nЗакреплена: не закрывается, уход из папки открывает новую вкладку. Правая кнопка — открепить."
                        : "\nДвойной щелчок — закрыть, правая кнопка — закрепить.")
                        + "\nShift + правая кнопка — переименовать.")
                + "\nПорядок меняется перетаскиванием"
                + (tab.Pinned ? "." : "; брошенная среди закреплённых закрепляется там."));
            // The first click redraws the tab's face, so the second lands on a new element and no
            // DoubleTapped comes: the press count is read instead.
            button.AddHandler(PointerPressedEvent, (_, e) =>
            {
                // Left double press closes the tab; it runs on the tunnel route, before the button
                // itself sees the press.
                if (e.ClickCount == 2 && e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) { CloseTab(index); e.Handled = true; }
            }, RoutingStrategies.Tunnel);
            button.Click += (_, _) =>
            {
                if (_dragging) return;          // конец перетаскивания, не переход
                SwitchTab(index);
                FocusList();
            };
            // Перетаскивание TC: следуем за пальцем, остальные расступаются,
            // брошенная становится на место.
            button.AddHandler(PointerPressedEvent, (_, e) =>
            {
                // Every left press records a possible drag start, even one already handled, and
                // clears `_dragging` so a plain click still switches tabs.
                if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) return;
                _dragIndex = index;
                _dragStart = e.GetPosition(Tabs);
                _dragging = false;
            }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
            button.AddHandler(PointerMovedEvent, (_, e) =>
            {
                if (_dragIndex != index || !e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) return;
                Point p = e.GetPosition(Tabs);
                // A drag starts once the pointer moves more than 6 in combined X and Y distance.
                // For example, 4 right and 3 down is 7, which starts a drag. Smaller jitter stays
                // a click.
                if (!_dragging && (Math.Abs(p.X - _dragStart.X) + Math.Abs(p.Y - _dragStart.Y)) > 6)
                {
                    _dragging = true;
                    button.Classes.Add("dragging");
                    button.ZIndex = 10;
                }
                if (!_dragging) return;
                // The dragged button follows the pointer through a translation, while its layout
                // slot stays unchanged until the drop.
                button.RenderTransform = new TranslateTransform(p.X - _dragStart.X, p.Y - _dragStart.Y);
                ShowGap(index, SlotAt(index, DragCentre(button, p)));
            }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
            button.AddHandler(PointerReleasedEvent, (_, e) =>
            {
                // A finished left drag drops the tab and returns early, before the other buttons'
                // release checks.
                if (e.InitialPressMouseButton == MouseButton.Left && _dragging)
                {
                    DropTab(index, e.GetPosition(Tabs));
                    e.Handled = true;
                    return;
                }
                _dragIndex = -1;
                if (e.InitialPressMouseButton == MouseButton.Middle)
                {
                    CloseTab(index);                // средняя кнопка закрывает, как в TC
                    e.Handled = true;
                }
                // With the tab menu on, a right click opens it. Otherwise Shift+right renames and
                // a plain right click toggles pinning.
                if (e.InitialPressMouseButton == MouseButton.Right)
                {
                    if (TabMenu) TabMenuAt(button, tab);
                    else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) RenameTab(button, tab);
                    else TogglePin(tab);
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble, handledEventsToo: true);
            Tabs.Children.Add(button);
        }
        var go = new Button();
        go.Classes.Add("tool");
        go.Content = new Avalonia.Controls.Shapes.Path { Classes = { "icon" },
            Data = Geometry.Parse("M 2.083,5 h 5.833 M 5,2.083 v 5.833") };
        Tip(go, "Новая вкладка с этой же папкой (Ctrl+T). Закрыть вкладку: Ctrl+W или средней кнопкой мыши.");
        go.Click += (_, _) => { NewTab(); FocusList(); };
        // With scrolling on, the new-tab button sits in its own host outside the scrolled strip;
        // otherwise it follows the last tab.
        if (TabScroll) TabAddHost.Children.Add(go); else Tabs.Children.Add(go);
        ShowActiveTab();
    }

    IBrush? FamilyBrush(MaskFamily family) => _palette.FamilyColour(family.Id);

    /// <summary>
    /// Tab marker colour: a library family by id, or a hex colour. A hex
    /// that matches no library family still colours the tab.
    /// </summary>
    IBrush? MarkerBrush(string marker)
    {
        // An empty marker means no colour.
        if (marker == "") return null;
        // A "#" marker that parses, such as "#ff8800", colours directly. One that fails to parse
        // falls through to the family lookup by id.
        if (marker.StartsWith('#') && Color.TryParse(marker, out Color colour))
            return new SolidColorBrush(colour);
        MaskFamily? family = _library.Families.FirstOrDefault(f => f.Id == marker);
        return family is null ? null : FamilyBrush(family);
    }

    void SetMarker(TabState tab, string hex)
    {
        tab.Marker = hex;
        BuildTabs();
        Changed?.Invoke();
    }

    /// <summary>Вкладка бросается на другую панель и встаёт там сразу справа от активной.</summary>
    public event Action<FilePanel, TabState, bool>? TabToOther;

    public void AdoptTab(TabState tab)
    {
        // Inserted right after the active tab. `NormalizeOrder` may then move it, for example past
        // the pinned group if it is unpinned, so the index is looked up again before switching.
        _state.Tabs.Insert(_state.ActiveTab + 1, tab);
        NormalizeOrder();
        SwitchTab(_state.Tabs.IndexOf(tab));
        BuildTabs();
    }

    public void ReleaseTab(TabState tab)
    {
        int index = _state.Tabs.IndexOf(tab);
        // Refuses a tab not in the list and never removes the last remaining tab.
        if (index < 0 || _state.Tabs.Count < 2) return;
        _state.Tabs.RemoveAt(index);
        // Keeps the same tab active when an earlier tab goes. For example, with tabs A, B, C and B
        // active, removing A makes index 0 active, which is still B. Removing the last tab while
        // it is active moves to the new last tab. Removing the active tab elsewhere leaves the
        // index on the tab that slid into its place.
        if (_state.ActiveTab >= _state.Tabs.Count || index < _state.ActiveTab)
            _state.ActiveTab = Math.Max(0, _state.ActiveTab - 1);
        ShowTab();
        Changed?.Invoke();
    }

    void TogglePin(TabState tab)
    {
        // Pinning moves the tab into or out of the left group, so the order is normalized before
        // the strip is rebuilt.
        tab.Pinned = !tab.Pinned;
        NormalizeOrder();
        BuildTabs();
        Changed?.Invoke();
    }

    /// <summary>Иконка пункта меню закладки.</summary>
    internal static Avalonia.Controls.Shapes.Path MenuIcon(string name) => new()
    {
        Classes = { "icon" }, Data = Geometry.Parse(MenuGlyphs[name])
    };
}
