/*
 * Wires the window's keyboard shortcuts to panel and file actions and builds the update and
 * archiver status blocks. OnWindowKey checks keys in a fixed order, so keys that must work
 * anywhere (Esc during a job, F1) come before the text-box and open-section guards. ToggleSection
 * swaps the panels area for one section at a time and refills its body. Update results from
 * Updates.CheckAsync feed both the settings rows built by ToolRows and the bottom strip built by
 * ShowUpdateDots, which shares Badge, Dot and SetDot for its markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrivaVo.Core;
using PrivaVo.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace PrivaVo;

public partial class MainWindow
{
    // active panel — Tab switches it between the panels
    void SetActive(FilePanel panel)
    {
        _active = panel;
        // The side is stored as the string "left" or "right"; any panel that is not LeftPanel by
        // reference counts as right.
        _settings.Active = ReferenceEquals(panel, LeftPanel) ? "left" : "right";
        panel.SetActive(true);
        Other(panel).SetActive(false);
        // The archive buttons depend on the active panel's marks, so they are recomputed on every
        // switch.
        UpdateArchiveButtons();
    }
    // «Архив» lights up for any marked entry, «Распаковать» for marked archives
    void UpdateArchiveButtons()
    {
        // _active is null until the first SetActive, so there is nothing to read yet.
        if (_active == null) return;
        var marked = _active.Marked();
        PackButton.Classes.Set("amber", marked.Count > 0);
        // A marked entry counts as an archive only if it is not a directory and Archiver.IsArchive
        // accepts its name.
        UnpackButton.Classes.Set("amber", marked.Any(r => !r.IsDir && Archiver.IsArchive(r.Name)));
    }
    /// <summary>
    /// Anything that is not LeftPanel by reference maps to LeftPanel, so only LeftPanel itself maps
    /// to RightPanel.
    /// </summary>
    FilePanel Other(FilePanel panel) => ReferenceEquals(panel, LeftPanel) ? RightPanel : LeftPanel;
    void OnWindowKey(object sender, KeyEventArgs e)
    {
        // «Остановить» — Esc while a job runs, wherever focus is
        if (e.Key == Key.Escape && _jobs.Running)
        {
            _jobs.Stop();
            e.Handled = true;
            return;
        }
        // The Esc-stop above runs before this check, so it still works while a text box has focus;
        // every later shortcut leaves typing alone.
        if (e.Source is TextBox) return;
        // Alt+F1 / Alt+F2 — меню дисков левой / правой панели
        if (_section == "" && e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key is Key.F1 or Key.F2)
        {
            var panel = e.Key == Key.F1 ? LeftPanel : RightPanel;
            SetActive(panel);
            panel.OpenDriveMenu();
            e.Handled = true;
            return;
        }
        // F1 — справка
        if (e.Key == Key.F1)
        {
            // F1 is checked before the open-section guard, so it toggles help even while another
            // section is shown.
            ToggleSection("docs");
            e.Handled = true;
            return;
        }
        // открыт сектор — клавиши панелей не работают
        if (_section != "") return;
        // Shift+Delete deletes securely. Plain Delete is F8 with the Windows progress window.
        // Delete with any other modifier falls through to no action.
        if (e.Key == Key.Delete && e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { Delete(permanent: true); e.Handled = true; return; }
        if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None) { Delete(windowsUi: true); e.Handled = true; return; }
        // Esc with a running job was already handled at the top, so here it only clears an active
        // filter or search.
        if (e.Key == Key.Escape && (_active.Filtered || _active.Searching))
        {
            _active.ClearFilter();
            e.Handled = true;
            return;
        }
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (ctrl && e.Key == Key.U) { SwapPanels(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.H) { ToggleHidden(); e.Handled = true; return; }
        if (shift && e.Key == Key.F2) { ComparePanels(); e.Handled = true; return; }
        if (ctrl && !shift && e.Key == Key.C) { CopyFilesToClipboard(cut: false); e.Handled = true; return; }
        if (ctrl && !shift && e.Key == Key.X) { CopyFilesToClipboard(cut: true); e.Handled = true; return; }
        if (ctrl && !shift && e.Key == Key.V) { PasteFiles(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.F) { OpenSearch(); e.Handled = true; return; }
        // F with no modifiers opens the quick filter; Ctrl+F was taken one line earlier.
        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.None) { _active.OpenQuickFilter(); e.Handled = true; return; }
        if (e.Key == Key.F7 && e.KeyModifiers.HasFlag(KeyModifiers.Alt)) { OpenSearch(); e.Handled = true; return; }
        // Shift+F4 is handled here, before the switch, because the F4 case there would otherwise
        // run Edit.
        if (shift && e.Key == Key.F4) { NewFileDialog(_active, _active.NewFileAnchor); e.Handled = true; return; }
        // Alt+F5 — упаковать, Alt+F9 — распаковать
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key is Key.F5 or Key.F9)
        {
            // Only F5 and F9 can reach this line, so anything other than F5 means F9.
            if (e.Key is not Key.F5) Unpack(); else Pack();
            e.Handled = true; return;
        }
        switch (e.Key)
        {
            case Key.F2: Rename(); e.Handled = true; break;
            // The Alt guard leaves Alt+F4 to the window, so it is not swallowed as Edit.
            case Key.F4 when !e.KeyModifiers.HasFlag(KeyModifiers.Alt): Edit(); e.Handled = true; break;
            case Key.F5: CopyOrMove(move: false); e.Handled = true; break;
            case Key.F6: CopyOrMove(move: true); e.Handled = true; break;
            case Key.F7 when !e.KeyModifiers.HasFlag(KeyModifiers.Alt): Mkdir(); e.Handled = true; break;
            case Key.F8: Delete(); e.Handled = true; break;
            case Key.F11: Sync(SyncMode.Update); e.Handled = true; break;
            case Key.F12: Sync(SyncMode.Mirror); e.Handled = true; break;
            // Ctrl+Tab cycles the active panel's tabs, backwards with Shift; plain Tab moves focus
            // to the other panel.
            case Key.Tab when ctrl: _active.NextTab(shift ? -1 : 1); _active.FocusList(); e.Handled = true; break;
            case Key.Tab: { var p = Other(_active); SetActive(p); p.FocusList(); e.Handled = true; break; }
        }
    }
    void ToggleSection(string key)
    {
        // Choosing the section that is already open closes it; the empty string means no section,
        // with the panels shown.
        _section = _section == key ? "" : key;
        foreach (var tb in new[] { SectionSettings, SectionMasks, SectionColors, SectionAbout })
            tb.IsChecked = (string)tb.Tag! == _section || (ReferenceEquals(tb, SectionAbout) && _section == "docs");
        PanelsHost.IsVisible = _section == "";
        SectionHost.IsVisible = _section != "";
        // The masks view is built on first use, before it is made visible.
        if (_section == "masks") EnsureMasks();
        Masks.IsVisible = _section == "masks";
        SectionScroll.IsVisible = _section != "masks";
        SectionBody.Children.Clear();
        SectionBody.HorizontalAlignment = _section is "settings" or "colors" or "about" or "docs" // карточки не на всю ширину
            ? Avalonia.Layout.HorizontalAlignment.Center : Avalonia.Layout.HorizontalAlignment.Left;
        switch (_section)
        {
            case "about": FillAbout(); break;
            case "docs": FillDocs(); break;
            case "settings": FillSettings(); break;
            case "colors": FillColors(); break;
        }
        // Lang.Walk runs after the fill, so the controls just built go through it as well.
        Lang.Walk(SectionBody);
        // Closing a section gives keyboard focus back to the active panel's list.
        if (_section == "") _active.FocusList();
    }
    Control ToolRows()
    {
        var panel = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        // Keeps each tool's dot, title, note and retry button by id, so Check can update the rows
        // after they are built.
        var rows = new System.Collections.Generic.Dictionary<string, (Border Dot, TextBlock Line, TextBlock Note, Button Action)>();
        foreach (var (id, name) in new[] { ("program", "PrivaVo"), ("peazip", "PeaZip"), ("rclone", "rclone") })
        {
            var local = Updates.Installed(id);
            // Without an installed version the row shows the bare name and "not installed";
            // otherwise it shows name plus version and a "checking" note until Check replaces it.
            var (section, dot, line, note, head) = Badge(local == null ? name : $"{name} {local}", Lang.T(local == null ? "не установлен" : "проверяю…"), null);
            if (id == "peazip") ToolTip.SetTip(section, Lang.T("PeaZip — упаковка и распаковка: движки 7z и zstd."));
            var retry = new Button { Classes = { "small" }, IsVisible = false, Margin = new Avalonia.Thickness(4, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // A retry asks again with force, but only that tool's row is rewritten.
            retry.Click += (_, _) => { _ = RetryOne(id); };
            head.Children.Add(retry);
            panel.Children.Add(section);
            rows[id] = (dot, line, note, retry);
        }
        var check = new Button { Content = Lang.T("ПРОВЕРИТЬ СЕЙЧАС"), Classes = { "small" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Avalonia.Thickness(0, 2, 0, 0) };
        ToolTip.SetTip(check, Lang.T("Спросить GitHub заново, не дожидаясь шести часов."));
        panel.Children.Add(check);
        check.Click += (_, _) => _ = Check(force: true);
        Task RetryOne(string id) => Check(force: true, only: id);
        async Task Check(bool force, string? only = null)
        {
            var found = await Updates.CheckAsync(force);
            ShowUpdateDots(found);
            foreach (var item in found)
            {
                // Results with no row are skipped; when only is set, every other row stays as it
                // was, though ShowUpdateDots above has already redrawn the whole strip.
                if (!rows.TryGetValue(item.Id, out var row) || only != null && item.Id != only) continue;
                SetDot(row.Dot, item.Newer);
                row.Note.Text = item.Installed == null ? Lang.T("не установлен")
                    : item.Newer switch
                    {
                        true => Lang.F("есть новее: {0}", item.Latest),
                        false => Lang.T("последняя версия"),
                        _ => Lang.T("GitHub сейчас не ответил")
                    };
                row.Action.Content = Lang.T("ПОВТОРИТЬ");
                // The retry button shows only when no latest version came back, the same case as
                // the "no answer" note.
                row.Action.IsVisible = item.Latest == null;
            }
        }
        // The first check runs without force as the block is built; the panel is returned before
        // it finishes.
        _ = Check(force: false);
        return panel;
    }
    Control ArchiverBadges()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        void Column(int col, string head, IEnumerable<(string Name, string? Status)> rows)
        {
            var stack = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(col == 0 ? 0 : 22, 0, 0, 0) };
            stack.Children.Add(new TextBlock { Text = Lang.T(head), Classes = { "head" } });
            foreach (var (name, status) in rows)
                stack.Children.Add(new TextBlock
                {
                    Classes = { "caption" },
                    Text = (string.IsNullOrEmpty(status) ? "" : "· ") + name + (string.IsNullOrEmpty(status) ? "" : " (" + Lang.T(status) + ")")
                });
            Grid.SetColumn(stack, col);
            Grid.SetRowSpan(stack, 3);
            grid.Children.Add(stack);
        }
        // The lz4 format is listed only when Archiver.Lz4 is set; an available format gets an
        // empty status, an unavailable one gets its disabled reason.
        var packed = Archiver.Formats.Where(f => f.Id != "lz4" || Archiver.Lz4 != null)
            .Select(f => (f.Label, (string?)(Archiver.Available(f.Id) ? "" : Archiver.DisabledReason(f.Id, "none"))));
        // Every unpack format shares this one status: empty when the 7-Zip engine is present,
        // otherwise the reason.
        var seven = Archiver.SevenZip == null ? "PeaZip не найден — распаковка выключена" : "";
        var unpacked = new[] { "ZIP", "7Z", "RAR", "TAR", "GZ", "BZ2", "XZ", "ZSTD", "ISO", "CAB", "WIM", "DMG", "VHD", "DEB", "RPM", "ARJ", "LZH", "CPIO", "ТОМА .001" }
            .Select(n => (n, (string?)seven));
        Column(0, "Упаковка", packed);
        // one hairline divider
        var divider = new Border { Height = 1, Margin = new Avalonia.Thickness(0, 10) };
        // The divider takes its color from the SepInk resource, so it follows the theme.
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("SepInk"));
        Grid.SetRow(divider, 1);
        Grid.SetColumnSpan(divider, 2);
        grid.Children.Add(divider);
        Column(2, "Распаковка", unpacked);
        return grid;
    }
    static (Border Section, Border Dot, TextBlock Line, TextBlock Note, StackPanel Head) Badge(string title, string line, bool? newer)
    {
        // The Line item returned below is this title block; the note block holds the text passed
        // as line.
        var dot = Dot(newer);
        var name = new TextBlock { Text = title, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var note = new TextBlock { Text = line, Classes = { "note" }, Margin = new Avalonia.Thickness(2, 1, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { dot, name, note } };
        var section = new Border { Classes = { "badge" }, Child = head, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        // Head is returned so callers can add controls, such as the retry button, to the same row.
        return (section, dot, name, note, head);
    }
    static Border Dot(bool? newer)
    {
        // Radius 4.5 is half the 9-pixel size, so the border draws as a circle.
        var dot = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        SetDot(dot, newer);
        return dot;
    }
    static void SetDot(Border dot, bool? newer)
    {
        // Three states, three colors: null means no answer yet, true means a newer release, false
        // means up to date.
        var color = !newer.HasValue ? "#6b7780" : newer.Value ? "#f5a74a" : "#3fcf5e";
        dot.Background = new SolidColorBrush(Color.Parse(color));
    }
    // the update marks on the bottom strip — a click opens the settings
    void ShowUpdateDots(System.Collections.Generic.IReadOnlyList<UpdateItem> items)
    {
        // The strip is rebuilt from scratch on each call, so calling it twice, as CheckUpdatesOnce
        // does, leaves no duplicates.
        ToolStrip.Children.Clear();
        foreach (var item in items)
        {
            var name = item.Id == "program" ? "Disk Tools" : item.Name;
            var dot = new Button
            {
                Classes = { "crumb" },
                Padding = new Avalonia.Thickness(6, 1),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Content = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Dot(item.Newer),
                        new TextBlock { Text = name + " " + (item.Installed ?? "—"), Classes = { "caption" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
                    }
                }
            };
            ToolTip.SetTip(dot, item.Installed == null ? Lang.F("{0} · не установлен", item.Name)
                : item.Newer switch
                {
                    true => Lang.F("{0} {1} · есть новее: {2}", item.Name, item.Installed, item.Latest),
                    false => Lang.F("{0} {1} · последняя версия", item.Name, item.Installed),
                    _ => Lang.F("{0} {1} · GitHub не ответил", item.Name, item.Installed)
                });
            // The check keeps a click from closing settings, since toggling the open section shuts
            // it.
            dot.Click += (_, _) => { if (_section != "settings") ToggleSection("settings"); };
            ToolStrip.Children.Add(dot);
        }
    }
    async void CheckUpdatesOnce()
    {
        var basic = new[] { "program", "peazip", "rclone" };
        ShowUpdateDots(basic
            .Select(id => new UpdateItem(id, id == "program" ? "PrivaVo" : id == "peazip" ? "PeaZip" : "rclone", "", Updates.Installed(id), null)).ToList());
        var found = await Updates.CheckAsync();
        ShowUpdateDots(found);
        var newer = found.Where(i => i.Newer == true).Select(i => $"{i.Name} {i.Latest}").ToList();
        if (newer.Count > 0) Say(Lang.F("Есть обновления: {0} — SETTINGS · ИНСТРУМЕНТЫ", string.Join(", ", newer)));
        // If any tool got no latest version back, AskAgainLater is called to try again.
        if (found.Any(i => i.Latest == null)) AskAgainLater();
    }
}
