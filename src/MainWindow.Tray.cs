/*
 * Hides the main window to the system tray and brings it back, and builds the tray menu, which
 * offers show, engine choice and exit. InitTray hooks window-state, language, theme and scaling
 * events. UpdateTray creates the tray icon the first time it is wanted and then only toggles its
 * visibility. The flag _inTray is shared: HideToTray and StartHidden set it and register a
 * TrayGate callback that posts ShowFromTray to the UI thread, and ShowFromTray clears the flag and
 * stops the gate. The rest are window helpers for centering, thread count, running state, tab
 * loading and turning compared folders into file lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

public partial class MainWindow : Window, IReveal
{
    /// <summary>
    /// Each entry pairs a look key with the label shown for it; keys are used exactly as written.
    /// </summary>
    private static readonly (string Key, string Label)[] LookKeys =
    {
        ("AppBg", "Фон окна"),
        ("PanelBg", "Фон рамок и разделов"),
        ("ListTop", "Фон списка: верх"),
        ("ListEnd", "Фон списка: низ"),
        ("HeaderBg", "Заголовки колонок"),
        ("@plain", "Текст файлов в панелях"),
        ("TextMain", "Текст интерфейса"),
        ("RowPicked", "Курсор"),
        ("RowPickedIdle", "Курсор в неактивной панели"),
        ("SeaActive", "Рамка активной панели"),
        ("MarkInk", "Отметки"),
        ("AmberInk", "Акцент: кнопки и выбор"),
        ("WarmInk", "Акцент: размеры в статусе"),
        ("ProgressInk", "Полоса прогресса"),
    };

    private static readonly string[] UiFonts =
    {
        "JetBrains Mono", "Inter", "Segoe UI", "Segoe UI Variable Text",
        "Arial", "Tahoma", "Verdana", "Calibri", "Noto Sans", "Roboto", "Open Sans",
    };

    /// <summary>
    /// Shares its first entries with UiFonts but ends with different names.
    /// </summary>
    private static readonly string[] PanelFonts =
    {
        "JetBrains Mono", "Inter", "Segoe UI", "Segoe UI Variable Text",
        "Arial", "Tahoma", "Verdana", "Calibri", "Consolas", "Cascadia Mono",
    };

    private void InitTray()
    {
        // Seeds the restore state from the saved maximized flag, so restoring before any state
        // change returns to that state.
        _beforeTray = _settings.Maximized ? WindowState.Maximized : WindowState.Normal;
        PropertyChanged += (_, e) =>
        {
            if (e.Property != WindowStateProperty) return;
            // Only non-minimized states are remembered, so ShowFromTray never restores to
            // Minimized.
            if (WindowState != WindowState.Minimized) { _beforeTray = WindowState; return; }
            // Hiding is posted rather than called, so it runs after this property-change handler
            // has returned.
            if (_settings.MinimizeToTray && !_inTray)
                Dispatcher.UIThread.Post(HideToTray);
        };
        Lang.Changed += TrayTexts;
        ActualThemeVariantChanged += (_, _) => TrayPictures();
        ScalingChanged += (_, _) => TrayPictures();
        Closed += (_, _) =>
        {
            TrayGate.Stop();
            if (_tray is not null) _tray.IsVisible = false;
            // Lang is static: a closed window no longer renames its tray menu.
            Lang.Changed -= TrayTexts;
        };
        UpdateTray();
    }

    private void UpdateTray()
    {
        // The icon stays wanted while hidden even if the setting is off; without it a hidden
        // window could not be shown again.
        bool want = _settings.MinimizeToTray || _inTray;
        if (want && _tray is null && Avalonia.Application.Current is { } app)
        {
            _trayShow = new NativeMenuItem(Lang.T("Показать окно"));
            _trayShow.Click += (_, _) => ShowFromTray();
            _trayExit = new NativeMenuItem(Lang.T("Выход"));
            _trayExit.Click += (_, _) => ExitFromTray();
            var menu = new NativeMenu();
            menu.Items.Add(_trayShow);
            menu.Items.Add(new NativeMenuItemSeparator());
            foreach (string key in new[] { "robocopy", "rclone" })
            {
                var entry = new NativeMenuItem
                {
                    ToggleType = MenuItemToggleType.Radio,
                    IsEnabled = key != "robocopy" || OperatingSystem.IsWindows(),
                };
                // The foreach variable is fresh on each pass, so each click handler sets its own
                // engine.
                entry.Click += (_, _) => SetEngine(key);
                _trayEngines[key] = entry;
                menu.Items.Add(entry);
            }
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(_trayExit);
            TrayTexts();
            TrayPictures();
            // The menu already has its texts and icons before the tray icon is created.
            _tray = new TrayIcon { Icon = base.Icon, ToolTipText = "PrivaVo", Menu = menu };
            _tray.Clicked += (_, _) => ShowFromTray();
            TrayIcon.SetIcons(app, new TrayIcons { _tray });
        }
        // After the first creation, later calls only show or hide the existing icon.
        if (_tray is not null) _tray.IsVisible = want;
    }

    private void TrayTexts()
    {
        if (_trayShow   is not null) _trayShow.Header   = Lang.T("Показать окно");
        if (_trayExit   is not null) _trayExit.Header   = Lang.T("Выход");
        foreach (var (key, item) in _trayEngines)
        {
            item.Header = Lang.F("Движок: {0}", key);
            // Recomputing IsChecked from Ops.Engine keeps the radio entries in step after
            // SetEngine.
            item.IsChecked = Ops.Engine == key;
        }
    }

    private void TrayPictures()
    {
        // Does nothing until UpdateTray has built the menu items.
        if (_trayShow is null || _trayExit is null) return;
        _trayShow.Icon = App.IconPicture("app-window", "TextMain", RenderScaling, 16);
        foreach (var (key, item) in _trayEngines)
            item.Icon = App.IconPicture(key == "rclone" ? "cloud" : "hard-drive", "TextMain", RenderScaling, 16);
        _trayExit.Icon = App.IconPicture("power", "TextMain", RenderScaling, 16);
    }

    public void Reveal() => ShowFromTray();

    private void SetEngine(string key)
    {
        // The setting and the live Ops value are set together before the save.
        _settings.Engine = Ops.Engine = key;
        _settings.Save();
        UpdateDirectBox();
        TrayTexts();
        if (_section == "settings") RefillSettings();
    }

    public void StartHidden()
    {
        _inTray = true;
        UpdateTray();
        // Unlike HideToTray, this does not call Hide; it only marks the window hidden and starts
        // listening.
        TrayGate.Listen(() => Dispatcher.UIThread.Post(ShowFromTray), null);
    }

    private void HideToTray()
    {
        // The guard keeps repeated calls from registering the gate listener twice.
        if (_inTray) return;
        _inTray = true;
        UpdateTray();
        Hide();
        TrayGate.Listen(() => Dispatcher.UIThread.Post(ShowFromTray), null);
    }

    private void ShowFromTray()
    {
        // The old flag decides whether Show is needed, because a window hidden to the tray cannot
        // be brought back by Activate alone.
        bool was = _inTray;
        _inTray = false;
        TrayGate.Stop();
        if (WindowState == WindowState.Minimized) WindowState = _beforeTray;
        if (was)
        {
            // В фоне (Hide в трей) единственное окно уже спрятано —
            // Activate сам ничего не покажет. Вернуть: регистрация как
            // главного окна и Show, и из трея.
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime life &&
                life.MainWindow is null)
                life.MainWindow = this;
            Show();
        }
        Activate();
        // With _inTray now false, the icon stays only if MinimizeToTray is set.
        UpdateTray();
    }

    private void ExitFromTray()
    {
        // While jobs run, the window is shown and closed through its normal path instead of
        // shutting down here.
        if (_jobs.Running) { ShowFromTray(); Close(); return; }
        if (IsVisible) { Close(); return; }
        // With the window hidden and idle, this does the closing work itself: it stops the gate,
        // hides the icon, saves the window, closes the side windows and shuts down.
        TrayGate.Stop();
        if (_tray is not null) _tray.IsVisible = false;
        SaveWindow();
        _diff?.Close();
        _search?.Close();
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    private void CenterOnScreen(object? sender, EventArgs e)
    {
        // FrameSize can be null; the fallback assumes 16 px of width and 40 px of height for the
        // frame, and each border side is clamped to zero or more.
        Avalonia.Size frame = FrameSize ?? new Avalonia.Size(
                ClientSize.Width + 16,
                ClientSize.Height + 40),
            border = new(
                Math.Max(0, frame.Width - ClientSize.Width),
                Math.Max(0, frame.Height - ClientSize.Height));

        // The size in device-independent units is scaled to pixels. For example, a working width
        // of 1920, a Width of 800, a border of 16 and scaling of 1.25 give (1920 − 816 × 1.25) / 2
        // = 450.
        if (Screens.ScreenFromWindow(this) is { } screen && FitToScreen(screen, border))
            Position = new PixelPoint(
                screen.WorkingArea.X + (int)Math.Max(0, ((screen.WorkingArea.Width) - (Width + border.Width) * screen.Scaling) / 2),
                screen.WorkingArea.Y + (int)Math.Max(0, ((screen.WorkingArea.Height) - (Height + border.Height) * screen.Scaling) / 2));
    }

    private void StepThreads(int by)
    {
        // Keeps the count in 1..128, so 128 + 1 stays 128.
        _settings.Threads = Ops.Threads = Math.Clamp(Ops.Threads + by, 1, 128);
        ThreadsText.Text = Ops.Threads.ToString();
        _settings.Save();
    }

    private static void LoadInto(FilePanel target, PanelSnap snap, bool add)
    {
        // Adding appends the snapshot's tabs; otherwise the panel is replaced by the snapshot with
        // its tabs.
        if (add)
            target.AddTabs(snap);
        else
            target.Apply(MaskLibrary.WithTabs(snap));
    }

    private void SetRunning(bool running)
    {
        FilePanel.Busy = running;
        foreach (Button button in OpButtons)
            button.IsEnabled = !running;
        UpdateFilterButtons();
        StopButton.IsVisible = running;
        // The title copies the status text once, when the run starts.
        Title = running ? $"PrivaVo — {StatusText.Text}" : "PrivaVo";
    }

    /// <summary>
    /// Turns the selected diff entries into relative paths for one panel, plus a flag saying
    /// whether those paths are individual files.
    /// </summary>
    private (List<string> Only, bool Files) Expand(FilePanel panel, string root, List<DiffEntry> mine, List<string> lost)
    {
        // An empty selection yields no paths and reports the panel's Flat state.
        if (mine.Count == 0) return (new(), panel.Flat);
        // When no path holds a separator, the top-level names are returned as they are, flagged as
        // not file-level.
        if (!mine.Any(entry => entry.Rel.Contains(Path.DirectorySeparatorChar)))
            return (mine.Select(entry => entry.Rel).ToList(), false);

        List<string> files = new();
        foreach (DiffEntry entry in mine)
            if (!(panel == LeftPanel ? entry.Left : entry.Right).IsDir)
                files.Add(entry.Rel);
            else
            {
                string folder = Path.Combine(root, entry.Rel);
                foreach ((string rel, _) in FlatTree.Walk(folder, true, CancellationToken.None))
                    files.Add(Path.Combine(entry.Rel, rel));
                // Empty folders are reported in lost with an arrow for the side. If the folder
                // itself is empty, GetRelativePath returns ".", and TrimEnd turns "rel\." back
                // into "rel".
                foreach (string empty in EmptyFolders(folder))
                    lost.Add((panel == LeftPanel ? "← " : "→ ") + Path.Combine(entry.Rel, Path.GetRelativePath(folder, empty)).TrimEnd('.', Path.DirectorySeparatorChar));
            }
        return (files, true);
    }
}
