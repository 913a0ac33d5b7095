/*
 * Main application window that builds the dual-panel file manager from saved settings and keeps
 * settings, panels and the operations layer in step. The constructor copies each stored option
 * into both the on-screen control and the static `Ops`/`Format`/`Listing` state, then hooks
 * handlers that write changes back and save at once. The two `FilePanel`s are initialised while
 * `HoldLists` blocks real directory reads. `StartInSteps` lifts that block once the window is
 * open, reloads both lists and builds masks only after them. Panel events (activation, drag of
 * tabs, drops, import, snapshot restore) are routed through this class so that either panel can
 * act on the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

public partial class MainWindow : Window, IReveal
{
    /// <summary>
    /// `Startup.Take()` is called once for each of these two fields; the settings come from the
    /// first tuple item and the mask library from the second.
    /// </summary>
    readonly Settings _settings = Startup.Take().Item1;
    readonly MaskLibrary _library = Startup.Take().Item2;
    /// <summary>
    /// Holds the starting palette, assigned after `LoadPalette`, and is handed to `Masks.Init`
    /// later.
    /// </summary>
    RowPalette _palette = new();
    /// <summary>
    /// Name of the open side section; an empty string means none is open, and Escape or the close
    /// button toggles the named one shut.
    /// </summary>
    string _section = "";
    string _holesAt = "";
    readonly JobRunner _jobs = new();
    DateTime _saidAt = DateTime.MinValue;
    SearchQuery _lastSearch = new();
    readonly DispatcherTimer _countTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    string _countWhat = "";
    readonly Dictionary<string, NativeMenuItem> _trayEngines = new();

    public MainWindow()
    {
        InitializeComponent();
        // Language is set before any text is built or walked, so controls created below pick up
        // the saved language.
        Lang.Set(_settings.LanguageInUse);
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Shows Major.Minor.Build, e.g. 1.4.2, with the revision dropped; the text stays empty
        // when the assembly has no version.
        VersionText.Text = ver is null ? "" : $"{ver.Major}.{ver.Minor}.{ver.Build}";
        Width = _settings.Width;
        Height = _settings.Height;
        if (_settings.Maximized)
            WindowState = WindowState.Maximized;
        // The first fit uses the primary screen because the window has no screen yet; after
        // opening, the fit is redone for the screen actually holding the window. The 16×40 size
        // reserves room for the frame. When the window is maximized, `FitToScreen` does nothing.
        FitToScreen(Screens.Primary, new Size(16, 40));
        Opened += (_, _) => FitToScreen(Screens.ScreenFromWindow(this), new Size(16, 40));
        Format.ExactBytes = _settings.ExactSizes;
        Listing.ShowHidden = _settings.ShowHidden;
        HiddenButton.IsChecked = Listing.ShowHidden;
        HiddenButton.Click += (_, _) => ToggleHidden();
        ApplyLook();
        ApplyButtonRow();
        // Outside Windows the saved engine is ignored and `rclone` is always used.
        Ops.Engine = OperatingSystem.IsWindows() ? _settings.Engine : "rclone";
        Ops.VerifyHash = _settings.VerifyHash;
        VerifyBox.IsChecked = _settings.VerifyHash;
        // One assignment updates both the live `Ops` flag and the stored setting, then saves, so
        // the two never disagree.
        VerifyBox.IsCheckedChanged += (_, _) => { Ops.VerifyHash = _settings.VerifyHash = VerifyBox.IsChecked == true; _settings.Save(); };
        // Многопоточность
        Ops.MultiThread = _settings.MultiThread;
        ThreadsBox.IsChecked = _settings.MultiThread;
        // A stored count out of range is pulled back, e.g. 0 becomes 1 and 500 becomes 128.
        Ops.Threads = Math.Clamp(_settings.Threads, 1, 128);
        ThreadsText.Text = Ops.Threads.ToString();
        // `UpdateDirectBox` runs after each change because the direct-I/O box is re-evaluated from
        // the multithread state.
        ThreadsBox.IsCheckedChanged += (_, _) => { Ops.MultiThread = _settings.MultiThread = ThreadsBox.IsChecked == true; _settings.Save(); UpdateDirectBox(); };

        ThreadsUp.Click += (_, _) => StepThreads(1);
        ThreadsDown.Click += (_, _) => StepThreads(-1);

        // Мышь над полем 
        ThreadsSpin.PointerWheelChanged += (_, e) => { if (ThreadsSpin.IsEnabled) StepThreads(e.Delta.Y > 0 ? 1 : -1); e.Handled = true; };

        Ops.Unbuffered = _settings.Unbuffered;
        Ops.StampNow = _settings.StampNow;
        DirectBox.IsChecked = _settings.Unbuffered;
        DirectBox.IsCheckedChanged += (_, _) => { Ops.Unbuffered = _settings.Unbuffered = DirectBox.IsChecked == true; _settings.Save(); };
        // Called only after `DirectBox` has its stored state, so the initial evaluation sees the
        // real value.
        UpdateDirectBox();

        SetFontStep(_settings.FontStep);
        FontSmaller.Click += (_, _) => SetFontStep(-1);
        FontNormal.Click += (_, _) => SetFontStep(0);
        FontLarger.Click += (_, _) => SetFontStep(1);
        SetRowStep(_settings.RowDensity);
        RowsDense.Click += (_, _) => SetRowStep(-1);
        RowsNormal.Click += (_, _) => SetRowStep(0);
        RowsLoose.Click += (_, _) => SetRowStep(1);
        ThemeButton.Click += (_, _) => OpenThemeMenu();
        GlassToggle.Click += (_, _) => SetGlass(GlassToggle.IsChecked == true);
        ApplyThemeVariant();
        // The palette is loaded before the panels because both panels receive it in `Init`.
        var started = LoadPalette();
        FilePanel.TabMaxWidth = _settings.TabMaxWidth;
        FilePanel.TabScroll = _settings.TabScroll;
        FilePanel.TabMenu = _settings.TabMenu;
        _palette = started;
        FilePanel.HoldLists = true;                       //до окна – только твердь
        LeftPanel.Init(_settings.Left, started, _library);
        RightPanel.Init(_settings.Right, started, _library);
        // The lambda reads `MaskText` at call time, so mask edits made later are seen without
        // rewiring.
        LeftPanel.DraftMasks = () => MaskText.NormalizeTokens(_settings.MaskText);
        RightPanel.DraftMasks = () => MaskText.NormalizeTokens(_settings.MaskText);
        // Ширина окна: сумма мин. ширин с учётом режима ленты
        LeftPanel.WidthNeedChanged += UpdateMinWidthsSoon;
        RightPanel.WidthNeedChanged += UpdateMinWidthsSoon;
        Opened += (_, _) => UpdateMinWidthsSoon();
        //Пара снимка целиком
        LeftPanel.PairRequested += RestorePair;
        RightPanel.PairRequested += RestorePair;
        //Вкладка, перенесённая со своей панели на чужую (перетаскивание)
        foreach (FilePanel p in new[] { LeftPanel, RightPanel })
            p.TabToOther += (from, tab, move) =>
            {
                // The tab is adopted by the other panel before it is released from its source, so
                // it is never in neither panel. When `move` is false it stays in both.
                var to = Other(from);
                to.AdoptTab(tab);
                if (move) from.ReleaseTab(tab);
                SetActive(to);
                to.FocusList();
            };
        foreach (FilePanel p in new[] { LeftPanel, RightPanel })
            p.RestoreStarting += () => _library.SaveLatest(LeftPanel.Snap(), RightPanel.Snap());
        LeftPanel.MarksChanged += UpdateArchiveButtons;
        RightPanel.MarksChanged += UpdateArchiveButtons;
        LeftPanel.FilterChanged += UpdateFilterButtons;
        RightPanel.FilterChanged += UpdateFilterButtons;
        LeftPanel.Activated += SetActive;
        RightPanel.Activated += SetActive;
        LeftPanel.Changed += () => _settings.Save();
        RightPanel.Changed += () => _settings.Save();
        // Only the exact value "right" selects the right panel; anything else, including empty,
        // falls back to the left.
        _active = _settings.Active == "right" ? RightPanel : LeftPanel;
        SetActive(_active);

        MidSwap.Click += (_, _) => { SwapPanels(); _active.FocusList(); };
        MidCopy.Click += (_, _) => { CopyFilesToClipboard(false); _active.FocusList(); };
        MidCut.Click += (_, _) => { CopyFilesToClipboard(true); _active.FocusList(); };
        MidPaste.Click += (_, _) => PasteFiles();
        MidFind.Click += (_, _) => _active.OpenQuickFilter();
        SearchButton.Click += (_, _) => OpenSearch();
        foreach (FilePanel p in new[] { LeftPanel, RightPanel })
            p.AskPassword = AskArchivePassword;
        // Old temporary archive data is swept on a pool thread without waiting. Temporary files of
        // this run are swept when the window closes.
        _ = Task.Run(Archiver.SweepStale);
        Closed += (_, _) => Archiver.SweepTemp();
        LeftPanel.NewFileRequested += NewFileDialog;
        RightPanel.NewFileRequested += NewFileDialog;

        MidNames.Click += (_, _) => _active.CopyNames(false);
        MidPaths.Click += (_, _) => _active.CopyNames(true);
        MidGoPath.Click += (_, _) => GoToClipboardPath();
        LeftPanel.FilesDropped += (panel, paths, move) => DropFiles(panel, paths, move);
        RightPanel.FilesDropped += (panel, paths, move) => DropFiles(panel, paths, move);
        MidUnblock.Click += (_, _) => { _active.Unblock(); _active.FocusList(); };
        MidTerminal.Click += (_, _) => _active.OpenTerminalHere();

        LeftPanel.SaveBothRequested += SaveBoth;
        RightPanel.SaveBothRequested += SaveBoth;
        LeftPanel.ImportRequested += ImportPanels;
        RightPanel.ImportRequested += ImportPanels;

        foreach (var t in new[] { SectionSettings, SectionMasks, SectionColors })
            t.Click += (s, _) => ToggleSection((string)((Control)s!).Tag!);
        SectionAbout.Click += (_, _) => AboutMenu();
        SectionClose.Click += (_, _) => { if (_section != "") ToggleSection(_section); };

        InitOps();
        InitSystem();
        // Tunnel routing lets the window see keys before the focused child does. The Escape
        // handler below uses Bubble, so a child that handles Escape first keeps it from closing
        // the section.
        AddHandler(KeyDownEvent, OnWindowKey, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && _section != "")
            {
                ToggleSection(_section);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);
        Opened += (_, _) => _active.FocusList();
        if (OperatingSystem.IsWindows())
            Win32Properties.AddWndProcHookCallback(this, WndProc);
        // Captured by `OnClosing`; it lets the second `Close()` call through after the user has
        // confirmed once.
        bool closeConfirmed = false;
        Closing += OnClosing;
        // Идёт операция — сначала спросить; окно и сессия сохраняются, дочерние окна закрываются.
        async void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            if (_jobs.Running && !closeConfirmed)
            {
                // Cancel must be set before the first await, because the window reads it as soon
                // as this async void handler yields. A null answer means the user declined, and
                // the window stays open.
                e.Cancel = true;
                if (await Dialog.Ask(this, "Идёт операция. Остановить её и выйти?", ["Незаконченная операция будет прервана."],
                        "ВЫЙТИ", Tone.Danger) is null) return;
                closeConfirmed = true;
                _jobs.Stop();
                Close();
                return;
            }
            // Reached only when no job runs or the stop was confirmed: window geometry is saved,
            // the tray is hidden, and the diff and search windows are closed so they do not
            // outlive the main window.
            SaveWindow();
            TrayGate.Stop();
            if (_tray is not null) _tray.IsVisible = false;
            _diff?.Close();
            _search?.Close();
        }
        Lang.Follow(StatusText);
        LangRu.Click += (_, _) => SetLanguage("ru");
        LangEn.Click += (_, _) => SetLanguage("en");
        LangDe.Click += (_, _) => SetLanguage("de");
        LangButton.Content = Lang.Code.ToUpperInvariant() + " ▾";
        // Walks the whole tree after every control has been wired, so all texts get translated in
        // one pass.
        Lang.Walk(this);
        InitTray();

        Opened += (_, _) => StartInSteps();
        Opened += (_, _) => CheckUpdatesOnce();
        //Заметку из потока — в главный
        SafeFile.Problem += text => Dispatcher.UIThread.Post(() => Say(text));
        Opened += (_, _) =>
        {
            // Problems raised before the window existed are collected in `Pending`. They are shown
            // once as a single " · "-joined line and then cleared, so they are never shown twice.
            if (SafeFile.Pending.Count > 0)
                Say(string.Join(" · ", SafeFile.Pending));
            SafeFile.Pending.Clear();
        };
    }

    /// <summary>Окно уже рисуется. Списки панелей перечитываются в фоне,
    /// маски – только после них.</summary>
    void StartInSteps()
    {
        // Guard so a second `Opened` event does not reload the panels again.
        if (_started) return;
        _started = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Background priority lets the first frame render before the real directory reads
            // begin.
            FilePanel.HoldLists = false;              //второй шаг: теперь – реально, асинхронно
            LeftPanel.Reload();
            RightPanel.Reload();
            _active.FocusList();
            Splash.Close();
            // ContextIdle runs mask setup only after the reload work queued above and once the UI
            // is idle, so masks never delay the first listing.
            Dispatcher.UIThread.Post(() =>
            {
                EnsureMasks();
                Masks.BuildAhead();
            }, DispatcherPriority.ContextIdle);
        }, DispatcherPriority.Background);
    }

    void EnsureMasks()
    {
        // Masks are initialised at most once. `SetLanguage` checks the same flag before
        // relocalizing them.
        if (_masksReady) return;
        _masksReady = true;
        Masks.Init(_library, _settings, _palette);
    }

    void SetLanguage(string code)
    {
        _settings.Language = code;
        _settings.Save();
        Lang.Set(code);
        LangButton.Content = Lang.Code.ToUpperInvariant() + " ▾";
        LeftPanel.Relocalize();
        _diff?.View.Relocalize();
        RightPanel.Relocalize();
        if (_masksReady) Masks.Relocalize();
        // An open section other than masks is rebuilt in the new language. `_section` is cleared
        // first so that `ToggleSection` opens it rather than closing it. The masks section is
        // handled by `Masks.Relocalize` instead.
        if (_section is not ("" or "masks"))
        {
            var open = _section;
            _section = "";
            ToggleSection(open);
        }
        StatusText.Text = Lang.T(IdleText());
        UpdateFilterButtons();
        Lang.Walk(this);
    }

    bool FitToScreen(Avalonia.Platform.Screen? screen, Size frame)
    {
        if (screen is null || WindowState != WindowState.Normal || screen.Scaling <= 0) return false;
        // Working area is in device pixels, so dividing by scaling gives logical units. For
        // example, 1920 at 1.5 gives 1280 − 16 = 1264.
        double maxWidth = screen.WorkingArea.Width / screen.Scaling - frame.Width;
        double maxHeight = screen.WorkingArea.Height / screen.Scaling - frame.Height;
        bool changed = false;
        // Shrinks to fit but never below `MinWidth`/`MinHeight`, so on a tiny screen the window
        // may still overflow.
        if (Width > maxWidth) { Width = Math.Max(MinWidth, maxWidth); changed = true; }
        if (Height > maxHeight) { Height = Math.Max(MinHeight, maxHeight); changed = true; }
        return changed;
    }

    void UpdateMinWidths()
    {
        // Both panel columns get the larger of the two required widths, so the panels stay equal.
        // Column 1 between them is the middle strip.
        double panel = Math.Max(LeftPanel.RequiredWidth(), RightPanel.RequiredWidth());
        PanelsHost.ColumnDefinitions[0].MinWidth = panel;
        PanelsHost.ColumnDefinitions[2].MinWidth = panel;
        TopBar.Measure(Size.Infinity);
        double top = TopBar.DesiredSize.Width;
        // For example, panels needing 400 and a top bar of 700 give max(834, 700) + 20 = 854. The
        // window only grows to this when it is in the normal state.
        MinWidth = Math.Ceiling(Math.Max(panel * 2 + 34, top) + 20);
        if (WindowState == WindowState.Normal && Width < MinWidth) Width = MinWidth;
    }

    void UpdateMinWidthsSoon() =>
        Dispatcher.UIThread.Post(UpdateMinWidths, DispatcherPriority.Background);

    void SwapPanels()
    {
        (_settings.Left, _settings.Right) = (_settings.Right, _settings.Left);
        LeftPanel.Replace(_settings.Left);
        RightPanel.Replace(_settings.Right);
        _settings.Save();
        _active.FocusList();
    }

    void SaveBoth(Control anchor) =>
        SnapshotDialog.Save(anchor, _library, new Snapshot { Left = LeftPanel.Snap(), Right = RightPanel.Snap() },
                            Say, () => _active.FocusList());

    /// <summary>Импорт снимка с выбором объёма: только эта панель или вся пара.
    /// Вкладки TC (.tab), открытые на правой панели, меняются местами.</summary>
    async void ImportPanels(FilePanel panel, PanelImport mode)
    {
        // Starts in Downloads and allows a single `.json` or `.tab` file. Cancelling, or picking a
        // file with no local path, does nothing.
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Lang.T("Импорт сохранённых панелей"),
            AllowMultiple = false,
            SuggestedStartLocation = await StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Downloads),
            FileTypeFilter = [new FilePickerFileType("JSON, TAB") { Patterns = ["*.json", "*.tab"] }]
        });
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path) return;
        Snapshot snap;
        int extra;
        // `ReadSnapshot` returns the first entry and the number of entries in the file. A read
        // failure is reported in the status line and aborts the import.
        try { (snap, extra) = MaskLibrary.ReadSnapshot(path); }
        catch (Exception ex) { Say(Lang.F("файл не прочитан: {0}", ex.Message)); return; }

        // For a TC tab file imported on the right panel, sides are exchanged so that the file's
        // right list lands in `Left`, which the single-panel branch uses.
        if (TcTabs.Is(path) && panel == RightPanel
            && snap.Right is { } rt) snap = new Snapshot { Id = snap.Id, Name = snap.Name, Left = rt, Right = snap.Left };
        // The current pair is saved as the latest before anything is overwritten, as for snapshot
        // restores.
        _library.SaveLatest(LeftPanel.Snap(), RightPanel.Snap());
        var both = mode is PanelImport.ReplaceBoth or PanelImport.AddBoth;
        bool add = mode is PanelImport.AddBoth or PanelImport.AddThis;
        // A "both" mode with a one-panel file falls into the else branch, loading `snap.Left` into
        // the requesting panel only. The message below then says so.
        if (both && snap.Right is not null)
        {
            LoadInto(LeftPanel, snap.Left, add);
            LoadInto(RightPanel, snap.Right, add);
        }
        else
            LoadInto(panel, both ? snap.Left : MaskLibrary.Merged(snap), add);
        Say(Lang.F("импортировано: {0}", snap.Name)
            + (both && snap.Right is null ? Lang.T(" · в файле одна панель — она встала в эту панель") : "")
            + (extra > 1 ? Lang.F(" · записей в файле {0}, взята первая", extra) : ""));
        panel.FocusList();
    }

    void RestorePair(Snapshot snapshot)
    {
        LeftPanel.Apply(snapshot.Left);
        // A snapshot without a right side changes only the left panel and leaves the right as it
        // is.
        if (snapshot.Right is not null) RightPanel.Apply(snapshot.Right);
    }

    bool Light
    {
        // Only "light" counts as light; "vault" and any other theme name are treated as dark.
        get { return _settings.Theme == "light"; }
    }

    RowPalette LoadPalette()
    {
        // Colour overrides are kept per theme key. When a theme has none, null is passed and the
        // base palette is used unchanged.
        Dictionary<string, string>? overrides = _settings.Colors.TryGetValue(ThemeKey, out var own) ? own : null;
        return RowPalette.Load(Themes.Side(_settings.Theme), _library.Families).Override(overrides);
    }

    /// <summary>
    /// Theme definitions are read from `config/colors/themes.json` under the app folder on first
    /// use and then cached in `_themes`.
    /// </summary>
    ColourThemes Themes { get { return _themes ??= ColourThemes.Load(Path.Combine(AppContext.BaseDirectory, "config", "colors", "themes.json")); } }

    /// <summary>Тема приложения: оболочка, меню, подсказки. Палитра строк из неё не движется – это
    /// другая ось.</summary>
    void ApplyThemeVariant()
    {
        ShellMenu.Dark = !Light;
        if (Avalonia.Application.Current is { } app) app.RequestedThemeVariant = App.Variant(_settings.Theme);
        // The "vault" class is set or cleared on every call, so switching away from that theme
        // removes its styles.
        Classes.Set("vault", _settings.Theme == "vault");
    }
}
