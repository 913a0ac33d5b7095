/*
 * Restores a file panel from saved data and builds two pieces of its chrome: the import menu and
 * the path bar. ImportMenu only offers four PanelImport choices and raises ImportRequested;
 * applying the choice is left to the subscriber. Apply takes a PanelSnap and sends it to ApplyTabs
 * when it has tabs, otherwise to the single-path restore. Replace adopts a whole PanelState.
 * Replace and ApplyTabs both cancel _indexCts and clear _index and _indexing, then call BuildTabs
 * and then ShowTab, in that order. The static tables at the end hold column sort keys, column
 * titles and menu glyphs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrivaVo.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace PrivaVo.Views
{
    /// <summary>
    /// Одна файловая панель: вкладки, строка пути и таблица файлов.
    /// </summary>
    public partial class FilePanel : UserControl
    {
        /// <summary>
        /// Builds a new flyout on each call and opens it under ImportButton, aligned to its right
        /// edge. Each of the four entries carries one PanelImport mode, a localized caption and
        /// tooltip, and two icons.
        /// </summary>
        private void ImportMenu()
        {
            var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
            // Each tuple holds the mode, caption, tooltip and two geometry strings. The two Both
            // entries share their first glyph, as do the two This entries. The two Add entries
            // share their second glyph, as do the two Replace entries, so each icon pair shows
            // scope and action.
            foreach (var (mode, caption, tip, glyph, glyph2) in new[]
            {
                (PanelImport.AddBoth, Lang.T("Добавить в обе панели"),
                 Lang.T("Вкладки левой панели файла — к вкладкам левой панели, правой — к правой. В файле одна панель — её вкладки встают в эту панель."),
                    "M 2.083,1.25 H 7.917 A 0.833,0.833 0 0 1 8.75,2.083 V 7.917 A 0.833,0.833 0 0 1 7.917,8.75 H 2.083 A 0.833,0.833 0 0 1 1.25,7.917 V 2.083 A 0.833,0.833 0 0 1 2.083,1.25 Z M 5,1.25 v 7.5",
                    "M 2.083,5 h 5.833 M 5,2.083 v 5.833"),
                (PanelImport.ReplaceBoth, Lang.T("Заменить обе панели"),
                 Lang.T("Левая панель файла заменяет левую, правая — правую. В файле одна панель — она заменяет эту панель."),
                    "M 2.083,1.25 H 7.917 A 0.833,0.833 0 0 1 8.75,2.083 V 7.917 A 0.833,0.833 0 0 1 7.917,8.75 H 2.083 A 0.833,0.833 0 0 1 1.25,7.917 V 2.083 A 0.833,0.833 0 0 1 2.083,1.25 Z M 5,1.25 v 7.5",
                    "M 1.25,5 a 3.75,3.75 0 0 1 3.75,-3.75 a 4.062,4.062 0 0 1 2.808,1.142 L 8.75,3.333 M 8.75,1.25 v 2.083 h -2.083 M 8.75,5 a 3.75,3.75 0 0 1 -3.75,3.75 a 4.062,4.062 0 0 1 -2.808,-1.142 L 1.25,6.667 M 3.333,6.667 H 1.25 v 2.083"),
                (PanelImport.AddThis, Lang.T("Добавить в эту панель"),
                 Lang.T("Все вкладки файла (обеих его панелей) — к вкладкам этой панели."),
                    "M 2.083,1.25 H 7.917 A 0.833,0.833 0 0 1 8.75,2.083 V 7.917 A 0.833,0.833 0 0 1 7.917,8.75 H 2.083 A 0.833,0.833 0 0 1 1.25,7.917 V 2.083 A 0.833,0.833 0 0 1 2.083,1.25 Z",
                    "M 2.083,5 h 5.833 M 5,2.083 v 5.833"),
                (PanelImport.ReplaceThis, Lang.T("Заменить эту панель"),
                 Lang.T("Все вкладки файла (обеих его панелей) заменяют вкладки этой панели."),
                    "M 2.083,1.25 H 7.917 A 0.833,0.833 0 0 1 8.75,2.083 V 7.917 A 0.833,0.833 0 0 1 7.917,8.75 H 2.083 A 0.833,0.833 0 0 1 1.25,7.917 V 2.083 A 0.833,0.833 0 0 1 2.083,1.25 Z",
                    "M 1.25,5 a 3.75,3.75 0 0 1 3.75,-3.75 a 4.062,4.062 0 0 1 2.808,1.142 L 8.75,3.333 M 8.75,1.25 v 2.083 h -2.083 M 8.75,5 a 3.75,3.75 0 0 1 -3.75,3.75 a 4.062,4.062 0 0 1 -2.808,-1.142 L 1.25,6.667 M 3.333,6.667 H 1.25 v 2.083")})
            {
                // Both icons sit side by side, 4 units apart, and the row becomes the MenuItem
                // icon.
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                // Geometry.Parse runs each time the menu is built, so both strings are parsed on
                // every opening.
                row.Children.Add(new Path { Classes = { "icon" }, Data = Geometry.Parse(glyph) });
                row.Children.Add(new Path { Classes = { "icon" }, Data = Geometry.Parse(glyph2) });
                var item = new MenuItem { Header = caption, Icon = row, Classes = { "pair" } };
                ToolTip.SetTip(item, tip);
                // Each foreach iteration gets a fresh mode variable, so every item raises its own
                // mode. With no subscriber the click does nothing.
                item.Click += (_, _) => ImportRequested?.Invoke(this, mode);
                menu.Items.Add(item);
            }
            menu.ShowAt(ImportButton);
        }

        /// <summary>Добавляет вкладки сохранённой панели к вкладкам этой панели.</summary>
        public void AddTabs(PanelSnap snap) => ApplyTabs(MaskLibrary.WithTabs(snap), true);

        /// <summary>Заменяет состояние панели сохранённым.</summary>
        public void Replace(PanelState state)
        {
            // The given state becomes the panel's state directly; nothing from the previous tabs
            // is kept.
            _state = state;
            // An empty tab list gets one tab at Listing.Top, so later code always has a current
            // tab.
            if (_state.Tabs.Count == 0) _state.Tabs.Add(new TabState { Path = Listing.Top });
            // Keeps ActiveTab inside the list, e.g. 5 with three tabs becomes 2 and -1 becomes 0.
            // The line above guarantees Count ≥ 1, so the upper bound is never below the lower
            // one, which Math.Clamp would reject.
            _state.ActiveTab = Math.Clamp(_state.ActiveTab, 0, _state.Tabs.Count - 1);
            // _indexCts, _index and _indexing belong to the old state, so they are cancelled and
            // cleared before the tabs are rebuilt. Unlike ApplyTabs, this method does not raise
            // Changed.
            _indexCts?.Cancel();
            _index = null;
            _indexing = "";
            BuildTabs();
            ShowTab();
        }

        /// <summary>Текущий заголовок панели (её папка или устройство).</summary>
        public string Caption => TabCaption(Tab);

        /// <summary>Возвращает панели её сохранённое состояние.</summary>
        public void Apply(PanelSnap snap)
        {
            // A snapshot with at least one tab is restored by ApplyTabs in replace mode. A null or
            // empty Tabs list falls through to the single-path restore below.
            if (snap.Tabs is { Count: > 0 })
            {
                ApplyTabs(snap, false);
                return;
            }
            // An empty path is allowed; BuildCrumbs treats it as the drive list. A non-empty path
            // that no longer exists leaves the panel unchanged and only shows a status message.
            if (snap.Path != "" && !Directory.Exists(snap.Path))
            {
                PlainStatus("нет папки: " + snap.Path);
                return;
            }
            // Marks and NameOnly are set after Navigate, and ShowView and Reload(true) run last so
            // the shown listing uses them.
            Navigate(snap.Path, null);
            // Cleared first so marks from before the restore do not mix with the saved ones.
            Tab.Marked.Clear();
            foreach (string p in snap.Marked) Tab.Marked.Add(p);
            Tab.NameOnly = snap.NameOnly;
            ShowView();
            Reload(true);
        }

        /// <summary>Вкладки сохранённой панели, чьих папок больше нет, пропускаются. Остальные либо заменяют
        /// вкладки панели, либо добавляются к ним.</summary>
        private void ApplyTabs(PanelSnap snap, bool append)
        {
            // New tabs are collected apart from _state, so the panel is left untouched unless at
            // least one saved tab survives.
            var tabs = new List<TabState>();
            var lost = new List<string>();
            int active = 0;
            for (int i = 0; i < snap.Tabs.Count; i++)
            {
                TabSnap t = snap.Tabs[i];
                // Only tabs with a non-empty, missing folder are dropped; a tab with an empty path
                // is always kept.
                if (t.Path != "" && !Directory.Exists(t.Path))
                {
                    lost.Add(t.Path);
                    continue;
                }
                // Maps the saved active index onto the surviving tabs. With saved A, B, C,
                // ActiveTab 2 and B missing, C lands at position 1, so active = 1. If the saved
                // active tab was itself dropped, active stays 0, the first surviving tab.
                if (i == snap.ActiveTab) active = tabs.Count;
                var tab = new TabState
                {
                    Path = t.Path, NameOnly = t.NameOnly, Sort = t.Sort, Desc = t.Desc,
                    Title = t.Title, Pinned = t.Pinned,
                    Filter = [.. t.Filter], FilterTitle = t.FilterTitle,
                    ShowDrive = t.ShowDrive, Marker = t.Marker,
                };
                // Marks are copied one by one into the new tab's own Marked collection.
                foreach (string p in t.Marked) tab.Marked.Add(p);
                tabs.Add(tab);
            }
            // When every saved tab is missing, nothing changes except a status line listing the
            // missing paths.
            if (tabs.Count == 0)
            {
                PlainStatus(Lang.F("нет папок: {0}", string.Join(", ", lost)));
                return;
            }
            // Same reset as in Replace. It happens only after at least one tab has survived.
            _indexCts?.Cancel();
            _index = null;
            _indexing = "";
            // In append mode the first imported tab becomes active: with four existing tabs,
            // active becomes 4, overriding the remapped index. In replace mode the old tabs are
            // cleared and the remapped index is kept.
            if (append) active = _state.Tabs.Count;
            else _state.Tabs.Clear();
            _state.Tabs.AddRange(tabs);
            _state.ActiveTab = active;
            // NormalizeOrder runs on the final list after ActiveTab is set and before the tab
            // strip is built.
            NormalizeOrder();
            BuildTabs();
            ShowTab();
            // Changed is raised only after the tabs have been rebuilt and shown.
            Changed?.Invoke();
            // A partial restore still reports which saved tabs were skipped.
            if (lost.Count > 0)
                PlainStatus(Lang.F("без вкладок, чьих папок нет: {0}", string.Join(", ", lost)));
        }

        /// <summary>Заполняет строку пути кнопками, по одной на каждый сегмент пути.</summary>
        private void BuildCrumbs()
        {
            // The path bar is rebuilt from scratch each time, so no stale segment buttons remain.
            Crumbs.Children.Clear();
            // Listing.Crumbs yields (name, path) pairs, one per segment of Tab.Path.
            var crumbs = Listing.Crumbs(Tab.Path);
            for (int i = 0; i < crumbs.Count; i++)
            {
                // A separator goes between buttons, never before the first one.
                if (i > 0) Crumbs.Children.Add(new TextBlock { Text = "›", Classes = { "sep" } });
                var (name, path) = crumbs[i];
                // Only the segment with an empty path has its name passed through Lang.T; real
                // folder names are shown verbatim.
                var button = new Button { Content = new TextBlock { Text = path == "" ? Lang.T(name) : name }, Classes = { "crumb" } };
                // The "last" class marks only the final segment, the current folder.
                if (i == crumbs.Count - 1) button.Classes.Add("last");
                // path is declared inside the loop, so each button navigates to its own segment.
                button.Click += (_, _) =>
                {
                    // Focus moves back to the list after navigating, so keyboard work continues in
                    // the table.
                    Navigate(path, null);
                    FocusList();
                };
                Crumbs.Children.Add(button);
            }
            // The tooltip shows the full path, or a fixed drive-list caption when the path is
            // empty.
            Tip(Crumbs, Tab.Path == "" ? "Список дисков" : Tab.Path);
            // ArchiveCrumbs runs after the regular crumbs are in place.
            ArchiveCrumbs();
        }

        /// <summary>
        /// Parallel to ColumnTitles by column index; both have six entries. Column 0 has no sort
        /// key and an empty title. Date appears twice, so the date and time columns both sort by
        /// Date.
        /// </summary>
        private static readonly SortKey?[] ColumnKeys = { null, SortKey.Name, SortKey.Ext, SortKey.Date, SortKey.Date, SortKey.Size };
        /// <summary>
        /// Titles are matched to ColumnKeys by position, so reordering one array requires
        /// reordering the other.
        /// </summary>
        private static readonly string[] ColumnTitles = { "", "ИМЯ", "ТИП", "ДАТА", "ВРЕМЯ", "РАЗМЕР" };

        /// <summary>
        /// Geometry strings keyed by glyph name, in the same format as the import menu glyphs. The
        /// dictionary is internal, so other classes in the assembly can look icons up by name.
        /// </summary>
        internal static readonly Dictionary<string, string> MenuGlyphs = new Dictionary<string, string>
        {
            ["hard-drive"] = "M 4.167,6.667 h 0.004 M 0.922,4.824 a 0.833,0.833 0 0 0 -0.088,0.373 V 7.5 a 0.833,0.833 0 0 0 0.833,0.833 h 6.667 a 0.833,0.833 0 0 0 0.833,-0.833 v -2.303 a 0.833,0.833 0 0 0 -0.088,-0.373 L 7.729,2.129 A 0.833,0.833 0 0 0 6.983,1.667 H 3.017 a 0.833,0.833 0 0 0 -0.746,0.463 Z M 9.144,5.005 H 0.856 M 2.5,6.667 h 0.004",
            ["usb"] = "M 3.75,2.917 A 0.417,0.417 0 1 0 4.583,2.917 A 0.417,0.417 0 1 0 3.75,2.917 M 1.25,8.333 A 0.417,0.417 0 1 0 2.083,8.333 A 0.417,0.417 0 1 0 1.25,8.333 M 1.958,8.042 L 7.917,2.083 M 8.75,1.25 l -1.25,0.417 l 0.833,0.833 Z M 3.858,3.2 L 2.083,5 l 0.833,2.083 M 4.167,5.833 l 2.083,0.833 l 1.458,-1.458 M 7.5,5 l 0.417,-0.417 l 0.417,0.417 l -0.417,0.417 Z",
            ["network"] = "M 7.083,6.667 H 8.75 A 0.417,0.417 0 0 1 9.167,7.083 V 8.75 A 0.417,0.417 0 0 1 8.75,9.167 H 7.083 A 0.417,0.417 0 0 1 6.667,8.75 V 7.083 A 0.417,0.417 0 0 1 7.083,6.667 Z M 1.25,6.667 H 2.917 A 0.417,0.417 0 0 1 3.333,7.083 V 8.75 A 0.417,0.417 0 0 1 2.917,9.167 H 1.25 A 0.417,0.417 0 0 1 0.833,8.75 V 7.083 A 0.417,0.417 0 0 1 1.25,6.667 Z M 4.167,0.833 H 5.833 A 0.417,0.417 0 0 1 6.25,1.25 V 2.917 A 0.417,0.417 0 0 1 5.833,3.333 H 4.167 A 0.417,0.417 0 0 1 3.75,2.917 V 1.25 A 0.417,0.417 0 0 1 4.167,0.833 Z M 2.083,6.667 v -1.25 a 0.417,0.417 0 0 1 0.417,-0.417 h 5 a 0.417,0.417 0 0 1 0.417,0.417 v 1.25 M 5,5 V 3.333",
            ["cloud"] = "M 7.292,7.917 H 3.75 a 2.917,2.917 0 1 1 2.796,-3.75 h 0.746 a 1.875,1.875 0 1 1 0,3.75 Z",
            ["disc"] = "M 0.833,5 A 4.167,4.167 0 1 0 9.167,5 A 4.167,4.167 0 1 0 0.833,5 M 4.167,5 A 0.833,0.833 0 1 0 5.833,5 A 0.833,0.833 0 1 0 4.167,5",
            ["folder"] = "M 8.333,8.333 a 0.833,0.833 0 0 0 0.833,-0.833 V 3.333 a 0.833,0.833 0 0 0 -0.833,-0.833 h -3.292 a 0.833,0.833 0 0 1 -0.704,-0.375 L 4,1.625 A 0.833,0.833 0 0 0 3.304,1.25 H 1.667 a 0.833,0.833 0 0 0 -0.833,0.833 v 5.417 a 0.833,0.833 0 0 0 0.833,0.833 Z",
            ["info"] = "M 0.833,5 A 4.167,4.167 0 1 0 9.167,5 A 4.167,4.167 0 1 0 0.833,5 M 5,6.667 v -1.667 M 5,3.333 h 0.004",
            ["keyboard"] = "M 4.167,3.333 h 0.004 M 5,5 h 0.004 M 5.833,3.333 h 0.004 M 6.667,5 h 0.004 M 7.5,3.333 h 0.004 M 2.5,3.333 h 0.004 M 2.917,6.667 h 4.167 M 3.333,5 h 0.004 M 1.667,1.667 H 8.333 A 0.833,0.833 0 0 1 9.167,2.5 V 7.5 A 0.833,0.833 0 0 1 8.333,8.333 H 1.667 A 0.833,0.833 0 0 1 0.833,7.5 V 2.5 A 0.833,0.833 0 0 1 1.667,1.667 Z",
            ["file-text"] = "M 2.5,9.167 a 0.833,0.833 0 0 1 -0.833,-0.833 V 1.667 a 0.833,0.833 0 0 1 0.833,-0.833 h 3.333 a 1,1 0 0 1 0.71,0.294 l 1.495,1.495 A 1,1 0 0 1 8.333,3.333 v 5 a 0.833,0.833 0 0 1 -0.833,0.833 Z M 5.833,0.833 v 2.083 a 0.417,0.417 0 0 0 0.417,0.417 h 2.083 M 4.167,3.75 H 3.333 M 6.667,5.417 H 3.333 M 6.667,7.083 H 3.333",
            ["file-type"] = "M 2.5,9.167 a 0.833,0.833 0 0 1 -0.833,-0.833 V 1.667 a 0.833,0.833 0 0 1 0.833,-0.833 h 3.333 a 1,1 0 0 1 0.71,0.294 l 1.495,1.495 A 1,1 0 0 1 8.333,3.333 v 5 a 0.833,0.833 0 0 1 -0.833,0.833 Z M 5.833,0.833 v 2.083 a 0.417,0.417 0 0 0 0.417,0.417 h 2.083 M 4.583,7.5 h 0.833 M 5,5 v 2.5 M 3.75,5.417 v -0.208 a 0.208,0.208 0 0 1 0.208,-0.208 h 2.083 a 0.208,0.208 0 0 1 0.208,0.208 v 0.208",
            ["folder-open"] = "M 2.5,5.833 l 0.625,-1.208 A 0.833,0.833 0 0 1 3.85,4.167 H 8.333 a 0.833,0.833 0 0 1 0.808,1.042 l -0.642,2.5 a 0.833,0.833 0 0 1 -0.812,0.625 H 1.667 a 0.833,0.833 0 0 1 -0.833,-0.833 V 2.083 a 0.833,0.833 0 0 1 0.833,-0.833 h 1.625 a 0.833,0.833 0 0 1 0.704,0.375 l 0.338,0.5 a 0.833,0.833 0 0 0 0.696,0.375 H 7.5 a 0.833,0.833 0 0 1 0.833,0.833 v 0.833",
            ["pin"] = "M 5,7.083 v 2.083 M 3.75,4.483 a 0.833,0.833 0 0 1 -0.463,0.746 l -0.742,0.375 A 0.833,0.833 0 0 0 2.083,6.35 V 6.667 a 0.417,0.417 0 0 0 0.417,0.417 h 5 a 0.417,0.417 0 0 0 0.417,-0.417 v -0.317 a 0.833,0.833 0 0 0 -0.463,-0.746 l -0.742,-0.375 A 0.833,0.833 0 0 1 6.25,4.483 V 2.917 a 0.417,0.417 0 0 1 0.417,-0.417 a 0.833,0.833 0 0 0 0,-1.667 H 3.333 a 0.833,0.833 0 0 0 0,1.667 a 0.417,0.417 0 0 1 0.417,0.417 Z",
            ["pin-off"] = "M 5,7.083 v 2.083 M 6.25,3.892 V 2.917 a 0.417,0.417 0 0 1 0.417,-0.417 a 0.833,0.833 0 0 0 0,-1.667 H 3.288 M 0.833,0.833 l 8.333,8.333 M 3.75,3.75 v 0.733 a 0.833,0.833 0 0 1 -0.463,0.746 l -0.742,0.375 A 0.833,0.833 0 0 0 2.083,6.35 V 6.667 a 0.417,0.417 0 0 0 0.417,0.417 h 4.583",
            ["pencil"] = "M 8.822,2.838 a 0.417,0.417 0 0 0 -1.661,-1.661 L 1.601,6.739 a 0.833,0.833 0 0 0 -0.208,0.346 l -0.55,1.813 a 0.208,0.208 0 0 0 0.26,0.259 l 1.814,-0.55 a 0.833,0.833 0 0 0 0.346,-0.207 Z M 6.25,2.083 l 1.667,1.667",
            ["undo-2"] = "M 3.75,5.833 L 1.667,3.75 l 2.083,-2.083 M 1.667,3.75 h 4.375 a 2.292,2.292 0 0 1 2.292,2.292 a 2.292,2.292 0 0 1 -2.292,2.292 H 4.583",
            ["tag"] = "M 5.244,1.077 A 0.833,0.833 0 0 0 4.655,0.833 H 1.667 a 0.833,0.833 0 0 0 -0.833,0.833 v 2.988 a 0.833,0.833 0 0 0 0.244,0.589 l 3.627,3.627 a 1.011,1.011 0 0 0 1.425,0 l 2.742,-2.742 a 1.011,1.011 0 0 0 0,-1.425 Z M 2.917,3.125 A 0.208,0.208 0 1 0 3.333,3.125 A 0.208,0.208 0 1 0 2.917,3.125",
            ["copy"] = "M 4.167,3.333 H 8.333 A 0.833,0.833 0 0 1 9.167,4.167 V 8.333 A 0.833,0.833 0 0 1 8.333,9.167 H 4.167 A 0.833,0.833 0 0 1 3.333,8.333 V 4.167 A 0.833,0.833 0 0 1 4.167,3.333 Z M 1.667,6.667 c -0.458,0 -0.833,-0.375 -0.833,-0.833 V 1.667 c 0,-0.458 0.375,-0.833 0.833,-0.833 h 4.167 c 0.458,0 0.833,0.375 0.833,0.833",
            ["arrow-left-right"] = "M 3.333,1.25 L 1.667,2.917 l 1.667,1.667 M 1.667,2.917 h 6.667 M 6.667,8.75 l 1.667,-1.667 l -1.667,-1.667 M 8.333,7.083 H 1.667",
            ["x"] = "M 7.5,2.5 L 2.5,7.5 M 2.5,2.5 l 5,5",
            ["app-window"] = "M 1.667,1.667 H 8.333 A 0.833,0.833 0 0 1 9.167,2.5 V 7.5 A 0.833,0.833 0 0 1 8.333,8.333 H 1.667 A 0.833,0.833 0 0 1 0.833,7.5 V 2.5 A 0.833,0.833 0 0 1 1.667,1.667 Z M 4.167,1.667 v 1.667 M 0.833,3.333 h 8.333 M 2.5,1.667 v 1.667",
            ["power"] = "M 5,0.833 v 4.167 M 7.667,2.75 a 3.75,3.75 0 1 1 -5.321,0.017",
            ["folder-input"] = "M 0.833,3.75 V 2.083 a 0.833,0.833 0 0 1 0.833,-0.833 h 1.625 a 0.833,0.833 0 0 1 0.704,0.375 l 0.338,0.5 a 0.833,0.833 0 0 0 0.696,0.375 H 8.333 a 0.833,0.833 0 0 1 0.833,0.833 v 4.167 a 0.833,0.833 0 0 1 -0.833,0.833 H 1.667 a 0.833,0.833 0 0 1 -0.833,-0.833 v -0.417 M 0.833,5.417 h 4.167 M 3.75,6.667 l 1.25,-1.25 l -1.25,-1.25",
        };
    }
}
