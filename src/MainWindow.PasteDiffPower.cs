/*
 * Handles the window commands for pasting copied or cut paths into a panel, creating a new file,
 * comparing the two panels, opening the editor, and counting down to a power or screen action.
 * PasteInto groups the paths by source folder and checks each group with PathGuard. It asks for
 * confirmation when requested or when names collide, then collects the Jobs from Ops.CopyItems and
 * queues them on _jobs as one batch. ComparePanels keeps a single _diff window whose GoTo and Mark
 * events lead into ShowFromDiff and MarkFromDiff. The countdown fields are written by
 * StartCountdown, decremented by the timer tick wired in InitSystem and consumed by
 * FinishCountdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

public partial class MainWindow : Window, IReveal
{
    /// <summary>
    /// Copy or move the given paths into the panel's folder. Every source folder is checked on its own,
    /// and names already present in the target are named before anything starts.
    /// </summary>
    private async Task<bool> PasteInto(FilePanel panel, List<string> paths, bool cut, bool confirm = false)
    {
        // The target is read once, so both checking passes and the job creation use the same
        // folder even if the panel moves while a dialog is open.
        var to = panel.CurrentPath;
        var groups = new List<(string From, List<FileRow> Rows)>();
        var allRows = new List<FileRow>();

        // Grouping ignores case, so C:\a\x.txt and c:\A\y.txt fall into one group and later
        // produce one CopyItems call; a path with no parent folder groups under "".
        foreach (var group in paths.GroupBy(p => Path.GetDirectoryName(p) ?? "", StringComparer.OrdinalIgnoreCase))
        {
            var from = group.Key;
            // One group already in the target stops the whole paste, not just that group; nothing
            // has been queued at this point.
            if (SamePath(from, to))
            {
                Say("эти файлы уже в этой папке");
                return false;
            }
            var rows = group
                .Select(p => new FileRow { Name = Path.GetFileName(p), FullPath = p, IsDir = Directory.Exists(p) })
                .ToList();
            // Any group with a problem aborts everything before a dialog is shown.
            var problem = PathGuard.Problem(from, to, rows.Select(r => (r.Name, r.IsDir)), false);
            if (problem != null)
            {
                Say(problem);
                return false;
            }
            groups.Add((from, rows));
            allRows.AddRange(rows);
        }

        // The collision check covers every pasted name, and both dialog branches below use its
        // result.
        var existing = Ops.AlreadyThere(to, paths.Select(p => Path.GetFileName(p)).OfType<string>());

        // With confirm set, a summary dialog always appears; otherwise a dialog appears only when
        // names collide.
        if (confirm)
        {
            var sources = paths
                .Select(p => Path.GetDirectoryName(p) ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var lines = new List<string>
            {
                sources.Count == 1 ? "ОТКУДА: " + sources[0] : $"ОТКУДА: разные папки ({sources.Count})",
                "КУДА  : " + to,
                "",
                $"ОБЪЕКТОВ: {allRows.Count}",
                NameList(allRows),
            };
            if (cut)
            {
                lines.Add("");
                lines.Add("После переноса в источнике этих объектов не останется.");
            }
            if (existing.Count > 0)
            {
                lines.Add("");
                // Only the first five colliding names are listed, so a long list cannot stretch
                // the dialog.
                lines.Add("В приёмнике уже есть: " + string.Join(", ", existing.Take(5)));
                // The wording depends on the copy engine that Ops will use.
                lines.Add(Ops.UseRobocopy ? "Совпадающие имена будут обновлены." : "Совпадающие имена будут перезаписаны.");
            }
            EngineLines(lines, cut);
            // A null answer means the dialog was dismissed, and the method returns before any job
            // exists.
            if (await Dialog.Ask(this, cut ? "Перенести?" : "Скопировать?", lines, cut ? "ПЕРЕНЕСТИ" : "КОПИРОВАТЬ",
                    cut ? Tone.Warn : Tone.Go, null, null, false) == null)
            {
                Say("отменено");
                return false;
            }
        }
        else if (existing.Count > 0)
        {
            var lines = new[]
            {
                "В папке уже есть: " + string.Join(", ", existing.Take(5)),
                Ops.UseRobocopy ? "Совпадающие имена будут обновлены." : "Совпадающие имена будут перезаписаны.",
            };
            if (await Dialog.Ask(this, cut ? "Вставить с переносом?" : "Вставить?", lines, cut ? "ПЕРЕНЕСТИ" : "ВСТАВИТЬ",
                    cut ? Tone.Warn : Tone.Go, null, null, false) == null)
            {
                Say("отменено");
                return false;
            }
        }

        // Jobs from every group are gathered first, so a problem or exception in a later group
        // leaves nothing queued.
        var jobs = new List<Job>();
        try
        {
            foreach (var (from, rows) in groups)
            {
                // checked again: the dialog may have stood open while the folders changed
                var problem = PathGuard.Problem(from, to, rows.Select(r => (r.Name, r.IsDir)), false);
                if (problem != null)
                {
                    Say(problem);
                    return false;
                }
                jobs.AddRange(Ops.CopyItems(from, to, rows, cut, null));
            }
        }
        catch (Exception x)
        {
            // The jobs built so far are dropped, and the exception text is shown instead of being
            // thrown.
            await Dialog.Ask(this, "Не запустилось", new[] { x.Message }, "ПОНЯТНО", Tone.Warn, null, null, false);
            return false;
        }
        // All groups go in as one batch only after every group has passed.
        _jobs.Enqueue(jobs);
        return true;
    }

    private async Task GoToClipboardPath()
    {
        // A non-null message from the active panel is shown in the status line.
        var message = await _active.OpenClipboardPath();
        if (message != null)
            Say(message);
    }

    private void NewFileDialog(FilePanel panel, Control anchor)
    {
        if (InArchiveSays(panel, "Shift+F4"))
            return;
        if (!panel.InFolder)
        {
            Say("новый файл — в папке, а не на списке дисков");
            return;
        }
        // The folder is captured when the flyout opens, so the file is created there even if the
        // panel navigates meanwhile.
        var folder = panel.CurrentPath;

        var name = new TextBox { PlaceholderText = Lang.T("имя файла"), Width = 300 };
        var chips = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 4, Width = 300 };
        var all = new List<ToggleButton>();
        foreach (var ext in NewFile.Extensions)
        {
            // The starting chip comes from the saved extension; if no extension in the list
            // matches, no chip starts checked.
            var chip = new ToggleButton { Content = ext, IsChecked = ext == _settings.NewFileExt };
            chip.Classes.Add("switch");
            // Click fires after the toggle has flipped, so clicking the selected chip again leaves
            // it selected, and the chips behave as a single choice.
            chip.Click += (_, _) =>
            {
                foreach (var other in all)
                    other.IsChecked = other == chip;
            };
            all.Add(chip);
            chips.Children.Add(chip);
        }

        var open = new ToggleButton
        {
            Content = Lang.T("ОТКРЫТЬ В РЕДАКТОРЕ"),
            IsChecked = _settings.NewFileOpen,
            Height = 26,
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        open.Classes.Add("switch");

        var create = new Button
        {
            Content = Lang.T("СОЗДАТЬ"),
            Height = 26,
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        create.Classes.Add("run");

        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        var body = new StackPanel { Spacing = 6 };
        var caption = new TextBlock { Text = Lang.T("НОВЫЙ ФАЙЛ") };
        caption.Classes.Add("caption");
        body.Children.Add(caption);
        body.Children.Add(name);
        body.Children.Add(chips);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.Add(create);
        buttons.Children.Add(open);
        body.Children.Add(buttons);
        var note = new TextBlock
        {
            Text = Lang.T("Enter — создать, Esc — отмена. Имя с точкой остаётся со своим расширением."),
            TextWrapping = TextWrapping.Wrap,
            Width = 300,
        };
        note.Classes.Add("note");
        body.Children.Add(note);
        flyout.Content = body;

        // The button and Enter both pass the same controls to CreateNewFile, which reads the name,
        // the chosen chip and the open toggle from them.
        create.Click += (_, _) => CreateNewFile(panel, folder, name, all, open, flyout);
        name.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CreateNewFile(panel, folder, name, all, open, flyout);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                flyout.Hide();
            }
        };
        // Focus moves to the name box once the flyout is shown, so typing starts there.
        flyout.Opened += (_, _) => name.Focus();
        flyout.ShowAt(anchor);
    }

    private async Task ComparePanels()
    {
        if (InArchiveSays(LeftPanel, "DIFF") || InArchiveSays(RightPanel, "DIFF"))
            return;
        if (!LeftPanel.InFolder || !RightPanel.InFolder)
        {
            Say("обе панели должны стоять в папке, а не на списке дисков");
            return;
        }
        var left = LeftPanel.CurrentPath;
        var right = RightPanel.CurrentPath;
        if (SamePath(left, right))
        {
            Say("в обеих панелях одна и та же папка");
            return;
        }
        // marked rows narrow the comparison to their top-level names
        var only = LeftPanel.Marked().Concat(RightPanel.Marked())
            .Select(r => r.Name.Split(Path.DirectorySeparatorChar)[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only one diff window exists; Closed resets _diff, so the next compare builds a new
        // window and the handlers below return early while none is open.
        if (_diff == null)
        {
            _diff = new DiffWindow(_settings, base.Icon);
            _diff.View.GoTo += ShowFromDiff;
            // The Mark task is started without being awaited.
            _diff.View.Mark += entries => { _ = MarkFromDiff(entries); };
            _diff.Closed += (_, _) => _diff = null;
            _diff.Show();
        }
        else
        {
            if (_diff.WindowState == WindowState.Minimized)
                _diff.WindowState = WindowState.Normal;
            _diff.Activate();
        }
        // Null rather than an empty list means compare everything; marks on a\b.txt, a\c.txt and
        // x.txt give only = [a, x].
        await _diff.View.Run(left, right, only.Count > 0 ? only : null);
    }

    /// <summary>
    /// Trailing separators and case are ignored, so "C:\Data\" equals "c:\data".
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    private void ShowFromDiff(bool left, string rel)
    {
        if (_diff == null)
            return;
        var panel = left ? LeftPanel : RightPanel;
        // "." stands for the compared root itself. For example, Left D:\a with rel sub\f.txt gives
        // D:\a\sub\f.txt.
        var target = Path.Combine(left ? _diff.View.Left : _diff.View.Right, rel == "." ? "" : rel);
        if (_section != "")
            ToggleSection(_section);
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(target));
        // The root, or a target with no parent such as a drive root, is opened directly; otherwise
        // the parent is opened with the cursor on the entry's name.
        if (rel == "." || parent == null)
            panel.Navigate(target, null);
        else
            panel.Navigate(parent, Path.GetFileName(Path.TrimEndingDirectorySeparator(target)));
        SetActive(panel);
        Reveal();
        panel.FocusList();
    }

    private async Task MarkFromDiff(IReadOnlyList<DiffEntry> entries)
    {
        if (_diff == null)
            return;
        // Entries are relative to the compared roots, so marks are applied only while both panels
        // still show those exact folders.
        if (!SamePath(LeftPanel.CurrentPath, _diff.View.Left) || !SamePath(RightPanel.CurrentPath, _diff.View.Right))
        {
            Say("панели ушли из сравнённых папок — отметки не перенесены: СРАВНИТЬ ЗАНОВО или верните папки");
            return;
        }

        var lost = new List<string>();
        // Entries that match go to both sides; the ones Expand cannot mark are collected in lost.
        var left = Expand(LeftPanel, _diff.View.Left, entries.Where(e => e.MarkLeft || e.Matches).ToList(), lost);
        var right = Expand(RightPanel, _diff.View.Right, entries.Where(e => e.MarkRight || e.Matches).ToList(), lost);

        if (lost.Count > 0)
        {
            var lines = new List<string>
            {
                "Отличия лежат в подпапках, поэтому панель переходит в плоский вид — а он показывает только файлы. Пустые папки в нём отметить нельзя:",
                "",
            };
            lines.AddRange(lost.Take(12).Select(p => "  " + p));
            // With 15 lost folders, 12 are listed, followed by a line for the remaining 3.
            if (lost.Count > 12)
                lines.Add(Lang.F("  … и ещё {0}", lost.Count - 12));
            lines.Add("");
            lines.Add("Остальное перенесётся. Эти папки создайте в приёмнике (F7) или отметьте в обычном виде.");
            if (await Dialog.Ask(this, "Не всё встанет в отметки", lines, "ПЕРЕНЕСТИ ОСТАЛЬНОЕ", Tone.Warn, null, null, false) == null)
            {
                Say("отметки не перенесены");
                return;
            }
        }

        // Each panel reports how many entries it marked and whether it had to clear its filter or
        // search.
        var (leftMarked, leftCleared) = LeftPanel.MarkFromDiff(left.Item1, left.Item2);
        var (rightMarked, rightCleared) = RightPanel.MarkFromDiff(right.Item1, right.Item2);
        if (_section != "")
            ToggleSection(_section);
        Reveal();
        // Each side's shortfall is clamped at zero. For example, 10 handed left and 8 marked, plus
        // 5 of 5 on the right, gives gone = 2.
        var gone = Math.Max(0, left.Item1.Count - leftMarked) + Math.Max(0, right.Item1.Count - rightMarked);
        Say(Lang.F("отмечено по DIFF: слева {0}, справа {1} — дальше F5 или F11", leftMarked, rightMarked)
            + (leftCleared | rightCleared ? " · " + Lang.T("фильтр или поиск панели снят, чтобы отмеченное было видно") : "")
            + (gone > 0 ? " · " + Lang.F("в панели уже нет: {0} — СРАВНИТЬ ЗАНОВО", gone) : ""));
    }

    /// <summary>Folders under <paramref name="root"/> that hold nothing at all; links are not followed.</summary>
    private static List<string> EmptyFolders(string root)
    {
        // The walk is depth-first with an explicit stack, so deep trees do not need recursion; the
        // root itself is reported when it is empty.
        var empty = new List<string>();
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            FileSystemInfo[] children;
            try
            {
                // A folder that cannot be listed is skipped silently, together with everything
                // beneath it.
                children = dir.GetFileSystemInfos();
            }
            catch
            {
                continue;
            }
            if (children.Length == 0)
            {
                empty.Add(dir.FullName);
                continue;
            }
            foreach (var sub in children.OfType<DirectoryInfo>())
                if (!FolderSize.IsLink(sub))
                    pending.Push(sub);
        }
        return empty;
    }

    private void Edit()
    {
        if (_active.InArchive)
        {
            Say("F4 внутри архива недоступен: Enter открывает файл для просмотра, F5 распаковывает в соседнюю панель");
            return;
        }
        // Only a real file under the cursor can be edited, so the up entry, drive entries and
        // folders are rejected with a hint.
        var row = _active.CursorRow;
        if (row == null || row.IsUp || row.IsDrive)
        {
            Say("F4: встаньте курсором на файл");
            return;
        }
        if (row.IsDir)
        {
            Say("F4 открывает файл, а не папку");
            return;
        }
        EditPath(row.FullPath);
    }

    private void EditPath(string file)
    {
        var editor = Editors.For(_settings.Editor);
        try
        {
            // Console editors start through a terminal plan built for that editor; any other
            // editor is started directly.
            if (Editors.InConsole(editor))
            {
                var plan = Terminal.ForEditor(editor, file, Terminal.WindowsTerminal(), Path.Combine(Paths.State, "terminal"));
                Process.Start(new ProcessStartInfo(plan.File, plan.Args) { UseShellExecute = false, WorkingDirectory = plan.Start });
            }
            else
            {
                // ArgumentList passes the path as a single argument, so spaces in it need no
                // manual quoting, and the editor starts in the file's folder.
                Process.Start(new ProcessStartInfo(editor)
                {
                    ArgumentList = { file },
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(file) ?? "",
                });
            }
        }
        catch (Exception x)
        {
            // A failed start is reported in the status line rather than thrown.
            Say(Lang.F("редактор не запустился: {0}", x.Message));
        }
    }

    private void InitSystem()
    {
        // Each tick decrements first: from 5, ticks 1 to 4 show 4 down to 1, and the fifth tick
        // runs the action.
        _countTimer.Tick += (_, _) =>
        {
            if (--_countLeft <= 0)
            {
                _ = FinishCountdown(true);
                return;
            }
            ShowCountdown();
        };
        CountNow.Click += (_, _) => { _ = FinishCountdown(true); };
        CountCancel.Click += (_, _) => { _ = FinishCountdown(false); };

        // Sleep and hibernate run on the thread pool through Task.Run, while restart and shutdown
        // return their result immediately.
        MidSleep.Click += (_, _) => PowerAfter("спящий режим", 5, () => Task.Run(Power.Sleep));
        MidHibernate.Click += (_, _) => PowerAfter("гибернация", 5, () => Task.Run(Power.Hibernate));
        MidRestart.Click += (_, _) => PowerAfter("перезагрузка", 15, () => Task.FromResult(Power.Restart()));
        MidShutdown.Click += (_, _) => PowerAfter("выключение", 15, () => Task.FromResult(Power.ShutDown()));

        var screens = new (Button Button, string Mode, string Name)[]
        {
            (MidScreenFirst, "internal", "только первый экран"),
            (MidScreenSecond, "external", "только второй экран"),
            (MidScreenClone, "clone", "дублировать"),
            (MidScreenExtend, "extend", "расширить"),
        };
        // Each lambda captures its own deconstructed mode and name, so each button keeps its own
        // mode; screen changes skip the job check that PowerAfter adds.
        foreach (var (button, mode, name) in screens)
            button.Click += (_, _) =>
                StartCountdown(Lang.T("экраны: ") + Lang.T(name), 5, () => Task.FromResult(Power.Screens(mode)));

        MidDisplaySettings.Click += (_, _) =>
        {
            var error = Power.DisplaySettings();
            if (error != null)
                Say(Lang.F("параметры экрана не открылись: {0}", error));
        };
        MidWindowsTools.Click += (_, _) =>
        {
            var error = Power.WindowsTools();
            if (error != null)
                Say(Lang.F("«Инструменты Windows» не открылись: {0}", error));
        };
    }

    private void PowerAfter(string what, int seconds, Func<Task<string>> action)
    {
        // A power action cannot start while jobs run, and waitsForJobs makes the check repeat when
        // the countdown ends.
        if (_jobs.Running)
        {
            Say(Lang.F("идёт операция — {0} после её конца", Lang.T(what)));
            return;
        }
        StartCountdown(Lang.T(what), seconds, action, true);
    }

    private void StartCountdown(string what, int seconds, Func<Task<string>> action, bool waitsForJobs = false)
    {
        // A new countdown replaces any pending one: its text, seconds and action overwrite the old
        // ones.
        _countWhat = what;
        _countLeft = seconds;
        _countAction = action;
        _countWaitsForJobs = waitsForJobs;
        CountBox.IsVisible = true;
        ShowCountdown();
        // Stopping before starting restarts the interval, so the first tick comes one full
        // interval after the count is shown.
        _countTimer.Stop();
        _countTimer.Start();
    }

    private void ShowCountdown()
    {
        CountText.Text = Lang.F("{0} через {1} с", _countWhat, _countLeft);
    }

    private async Task FinishCountdown(bool run)
    {
        _countTimer.Stop();
        CountBox.IsVisible = false;
        // The action is taken and cleared before any await, so a Now click and the final tick
        // cannot both run it; the second call finds null and returns.
        var action = _countAction;
        _countAction = null;
        if (action == null)
            return;
        if (!run)
        {
            Say(Lang.F("отменено: {0}", _countWhat));
            return;
        }
        // If jobs are still running when the count ends, the action is dropped with a message, not
        // postponed.
        if (_countWaitsForJobs && _jobs.Running)
        {
            Say(Lang.F("идёт операция — {0} после её конца", _countWhat));
            return;
        }
        Say(_countWhat);
        // The action returns null on success or an error text, which is shown alongside the
        // action's name.
        var error = await action();
        if (error != null)
            Say(Lang.F("не получилось: {0} — {1}", _countWhat, error));
    }
}
