/*
 * Builds the font picker rows of the settings section and connects the operation buttons and the
 * job runner's events to the window. FontBlock makes one toggle per font family and − / + size
 * buttons; each click calls a setter and then RefillSettings, which rebuilds and re-translates the
 * whole settings section. InitOps subscribes to the Status, Progress, RunningChanged and Finished
 * events of _jobs, and starts a one-second timer that refreshes the idle text, the reset button
 * and the sync buttons. Say writes the status line and stamps _saidAt, and the timer uses that
 * stamp to keep a message up for eight seconds before falling back to IdleText.
 */
using PrivaVo.Core;
using PrivaVo.Views;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrivaVo;

public partial class MainWindow
{
    /// <summary>
    /// min and max bound the size; setFamily and setSize write the choice, and the rebuild
    /// afterwards makes it visible.
    /// </summary>
    void FontBlock(string caption, IEnumerable<string> families, string chosen, double size, double min, double max,
        Action<string> setFamily, Action<double> setSize)
    {
        Sub(caption);
        var row = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        // Duplicates are removed case-insensitively, and the current choice is added at the end if
        // missing, so it always appears and can be checked.
        var names = families.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (chosen.Length > 0 && !names.Contains(chosen, StringComparer.OrdinalIgnoreCase)) names.Add(chosen);
        foreach (var family in names)
        {
            var pick = new ToggleButton { Content = family, Classes = { "switch", "pick" } };
            pick.IsChecked = string.Equals(family, chosen, StringComparison.OrdinalIgnoreCase);
            pick.FontFamily = App.Family(family);
            // The whole section is rebuilt because each toggle's checked state and the size text
            // are fixed when they are created.
            pick.Click += (_, _) => { setFamily(family); RefillSettings(); };
            row.Children.Add(pick);
        }
        var get = new ToggleButton { Content = Lang.T("ИЗ СЕТИ…"), Classes = { "switch", "pick" } };
        ToolTip.SetTip(get, Lang.T("Семейство из Google Fonts или Nerd Fonts: скачивается в папку программы и читается ею самой, в Windows ничего не ставится."));
        // The returned task is discarded; the setter passed in decides which font the downloaded
        // family applies to.
        get.Click += (_, _) => _ = DownloadFamily(setFamily: setFamily);
        row.Children.Add(get);
        // Размер: − / число / +, без выпадающего списка — шаг 0.5 там мелкий.
        var minus = new Button { Content = "−", Classes = { "small" }, Padding = new Avalonia.Thickness(10, 0), Margin = new Avalonia.Thickness(18, 0, 0, 0) };
        // "0.#" with the invariant culture shows 12 as "12" and 12.5 as "12.5", always with a dot.
        var value = new TextBlock { Text = size.ToString("0.#", CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center,
                                    MinWidth = 34, TextAlignment = TextAlignment.Center };
        var plus = new Button { Content = "+", Classes = { "small" }, Padding = new Avalonia.Thickness(10, 0) };
        // size is the value captured at build time; with size 8 and min 8 the click leaves 8, and
        // after the rebuild the next click starts from the new value.
        minus.Click += (_, _) => { setSize(Math.Max(min, size - 0.5)); RefillSettings(); };
        plus.Click += (_, _) => { setSize(Math.Min(max, size + 0.5)); RefillSettings(); };
        row.Children.Add(minus);
        row.Children.Add(value);
        row.Children.Add(plus);
        Add(row);
    }

    /// Заново собирает НАСТРОЙКИ (после смены шрифта) и переводит их.
    void RefillSettings()
    {
        // Clearing comes first so the blocks are not added twice; Walk runs last so the new
        // controls are translated too.
        SectionBody.Children.Clear();
        FillSettings();
        Lang.Walk(SectionBody);
    }

    // ===== операции =====

    Button[] OpButtons => new[] { DiffButton, RenameButton, CopyButton, MoveButton, MkdirButton, DeleteButton, SyncCopyButton, SyncMirrorButton, SyncBiButton, PackButton, UnpackButton };

    /// <summary>
    /// Subscribes handlers to buttons and _jobs events, so each extra call would add another set of
    /// handlers.
    /// </summary>
    void InitOps()
    {
        RenameButton.Click += async (_, _) => await Rename();
        CopyButton.Click += async (_, _) => await CopyOrMove(false);
        MoveButton.Click += async (_, _) => await CopyOrMove(true);
        MkdirButton.Click += async (_, _) => await Mkdir();
        DeleteButton.Click += async (_, _) => await Delete();
        SyncCopyButton.Click += async (_, _) => await Sync(SyncMode.Update);
        SyncMirrorButton.Click += async (_, _) => await Sync(SyncMode.Mirror);
        SyncBiButton.Click += async (_, _) => await Sync(SyncMode.Bisync);
        PackButton.Click += async (_, _) => await Pack();
        UnpackButton.Click += async (_, _) => await Unpack();
        EditButton.Click += (_, _) => Edit();
        DiffButton.Click += (_, _) => ComparePanels();
        StopButton.Click += (_, _) => _jobs.Stop();

        _jobs.Status += Say;
        // null hides the bar, NaN makes it indeterminate, and any other number sets its value.
        _jobs.Progress += value =>
        {
            RunBar.IsVisible = value is not null;
            if (value is double x) { RunBar.IsIndeterminate = double.IsNaN(x); if (!double.IsNaN(x)) RunBar.Value = x; }
        };
        _jobs.RunningChanged += SetRunning;
        _jobs.Finished += async (job, ok, tail) =>
        {
            // После установки PeaZip или rclone открытые НАСТРОЙКИ собираются заново,
            // а точки обновлений пересчитываются.
            if (job.Title.StartsWith("PEAZIP", StringComparison.Ordinal) || job.Title.StartsWith("RCLONE", StringComparison.Ordinal))
            {
                if (_section == "settings")
                {
                    _section = "";
                    ToggleSection("settings");
                }
                ShowUpdateDots(await Updates.CheckAsync());
            }
            // Both panels and any open diff view refresh after every job, whether it succeeded or
            // failed.
            LeftPanel.ReloadNow();
            RightPanel.ReloadNow();
            _diff?.View.Refresh();
            if (!ok)
            {
                try
                {
                    // The failure dialog shows at most the last 12 output lines under a header; if
                    // the dialog itself throws, the failure goes to the status line instead.
                    await Dialog.Ask(this, Lang.F("{0}: не удалось", job.Title),
                        tail.TakeLast(12).Prepend("Последние строки вывода:").Append("")
                            .Append("Полный вывод — в logs\\ рядом с программой."),
                        "ПОНЯТНО", Tone.Warn);
                }
                catch (Exception e) { Say(Lang.F("{0}: не удалось", job.Title) + " · " + e.Message); }
            }
        };
        StopButton.IsVisible = false;

        // Раз в секунду: подпись в спокое и видимость СБРОСИТЬ.
        var tick = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        tick.Tick += (_, _) =>
        {
            // A message said within the last eight seconds stays up; idle text returns only when
            // no job is running.
            if (!_jobs.Running && DateTime.Now - _saidAt > TimeSpan.FromSeconds(8))
                StatusText.Text = Lang.T(IdleText());
            // СБРОСИТЬ только на спокое и когда в панели реально стоит фильтр:
            // иначе он торчит на видном месте и предлагает сбросить то, что
            // сброшено.
            ResetMasksButton.IsVisible = !_jobs.Running && _active.Filtered;
            UpdateFilterButtons();
        };
        tick.Start();
        StatusText.Text = Lang.T(IdleText());
        // This button clears only the active panel's filter and returns focus to its list, unlike
        // ResetMasks, which resets all masks.
        ResetMasksButton.Click += (_, _) => { _active.ClearFilter(); _active.FocusList(); };
    }

    /// Сбрасывает все маски разом.
    void ResetMasks()
    {
        // EnsureMasks runs before Masks.ResetAll.
        EnsureMasks();
        Masks.ResetAll();
        ResetMasksButton.IsVisible = false;
        Say("маски сброшены");
    }

    // ===== маски (фильтры) =====


    /// В панели стоит фильтр: MIRROR и BISYNC идут без масок и выключаются — остаётся F5/F11 COPY.
    void UpdateFilterButtons()
    {
        // MIRROR and BISYNC are off while a job runs or while the active panel is filtered,
        // because they run without masks.
        bool filtered = _active.Filtered;
        foreach (var button in new[] { SyncMirrorButton, SyncBiButton })
            button.IsEnabled = !_jobs.Running && !filtered;
        // Only MIRROR gets a tooltip that changes with the filter state.
        ToolTip.SetTip(SyncMirrorButton, Lang.T(filtered
            ? "Выключено: в активной панели фильтр масок. MIRROR — полное отражение, без масок. С масками — F5 или F11 COPY."
            : "Сделать приёмник точной копией источника: лишнее в приёмнике удаляется. Перед запуском считает, сколько удалится, и спрашивает в красном окне. Область — как у COPY: отмеченное или вся папка."));
    }

    void Say(string text)
    {
        // The text is translated before it is stored, so the window title check and the title
        // itself use the translated string.
        StatusText.Text = Lang.T(text);
        // Во время операции подпись видна и в заголовке окна.
        if (_jobs.Running && StatusText.Text is { Length: > 0 } t)
            Title = $"PrivaVo — {t}";
        // The eight-second hold in the timer counts from this stamp.
        _saidAt = DateTime.Now;
    }

    /// Подпись в спокое: фильтры панелей или подсказка по клавишам.
    string IdleText()
    {
        // An unfiltered panel shows "—"; a titled filter shows the title with its masks in
        // parentheses.
        static string Of(FilePanel p) => p.Filtered
            ? (string.IsNullOrWhiteSpace(p.FilterTitle)
                ? MaskText.ToText(p.Filter)
                : $"{p.FilterTitle} ({MaskText.ToText(p.Filter)})")
            : "—";
        // The filter summary replaces the key hint as soon as either panel is filtered.
        return LeftPanel.Filtered || RightPanel.Filtered
            ? $"ФИЛЬТР · слева: {Of(LeftPanel)} · справа: {Of(RightPanel)}"
            : "Tab — другая панель · Enter — войти · Backspace — вверх · Пробел/Insert — отметить · Home/End — в начало/конец · F1 — горячие клавиши";
    }
}
