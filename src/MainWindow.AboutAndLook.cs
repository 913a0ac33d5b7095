/*
 * Builds the About and hotkey-reference sections, the help menu and the launchers for the user
 * guides and docs folder, and manages the window's look. About and hotkey content is filled into
 * the section body through shared builder helpers, with `_into` cleared at the end of each fill.
 * Look settings live in `_settings`. `ApplyLook` pushes fonts, grain, colour overrides and
 * backdrop into `App` and hooks transparency and layout events. `UpdateGlass` then reads the
 * transparency the window was actually granted and decides whether to cut holes in `ChromeBg`
 * under the file lists, caching the last cut in `_holesAt`. Slider-driven changes save through a
 * single restarting timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

public partial class MainWindow : Window, IReveal
{
    /// <summary>
    /// The logo goes straight into `SectionBody`, and the rest uses the shared helpers. `_into` is
    /// reset before the columns are built and again at the end, as `FillDocs` also does.
    /// </summary>
    void FillAbout()
    {
        // The light or dark logo file is picked from `Light`, so the image matches the current
        // theme.
        SectionBody.Children.Add(Sharp(new Image
        {
            Source = Brand(Light ? "Briterel_Logo_Light_1600.png" : "Briterel_Logo_Dark_1600.png"),
            Height = 56, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10)
        }));
        Head("Disk Tools");
        Note("Двухпанельный файловый менеджер: вкладки, маски, сохранённые панели, синхронизация. Портативный: всё своё хранит рядом с программой.");
        _into = null;
        var (left, right) = Columns();
        Open(left, "ВЕРСИЯ И ПЛАТФОРМА");
        Pair("Версия", VersionText.Text ?? "", 110);
        Pair("Система", System.Runtime.InteropServices.RuntimeInformation.OSDescription, 110);
        Pair(".NET", Environment.Version.ToString(), 110);
        // The Avalonia version is read from the assembly that holds `AvaloniaObject`; a null
        // version shows as an empty string.
        Pair("Avalonia", typeof(AvaloniaObject).Assembly.GetName().Version?.ToString() ?? "", 110);
        Open(right, "ПАПКИ");
        Pair("Программа", Paths.Root, 110);
        Pair("Настройки", Settings.FilePath, 110);
        // The colour and mask-group paths are built from `AppContext.BaseDirectory`, while the
        // settings path comes from `Settings.FilePath`, so the two can point at different roots.
        Pair("Цвета строк", Path.Combine(AppContext.BaseDirectory, "config", "colors"), 110);
        Pair("Группы масок", Path.Combine(AppContext.BaseDirectory, "config", "mask-groups.json"), 110);

        Open(Below(), "АВТОР");
        Add(Sharp(new Image { Source = Brand(Light ? "Privedor_Logo_Light_1600.png" : "Privedor_Logo_Dark_1600.png"),
            Height = 40, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 4) }));
        var authors = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        authors.Children.Add(Link("briterel.example"));
        authors.Children.Add(Link("privedor.example"));
        Add(authors);
        _into = null;
    }

    /// <summary>
    /// The section toggle stays checked while either the about or the docs section is open, since
    /// both belong to this menu.
    /// </summary>
    void AboutMenu()
    {
        SectionAbout.IsChecked = _section == "about" || _section == "docs";
        MenuItem about = new() { Header = Lang.T("О программе"), Icon = FilePanel.MenuIcon("info") };
        // The guard skips `ToggleSection` when the chosen section is already shown, so picking it
        // again does not act on the open section.
        about.Click += (_, _) => { if (_section != "about") ToggleSection("about"); };
        // `InputGesture` only labels the item with F1; it does not bind the key.
        MenuItem docs = new() { Header = Lang.T("Горячие клавиши"), Icon = FilePanel.MenuIcon("keyboard"),
            InputGesture = new KeyGesture(Key.F1) };
        docs.Click += (_, _) => { if (_section != "docs") ToggleSection("docs"); };
        MenuItem guide = new() { Header = Lang.T("Руководство пользователя (MD)"), Icon = FilePanel.MenuIcon("file-text") };
        guide.Click += (_, _) => OpenGuide();
        MenuItem guidePdf = new() { Header = Lang.T("Руководство пользователя (PDF)"), Icon = FilePanel.MenuIcon("file-type") };
        guidePdf.Click += (_, _) => OpenGuidePdf();
        MenuItem folder = new() { Header = Lang.T("Папка документации"), Icon = FilePanel.MenuIcon("folder-open") };
        folder.Click += (_, _) => OpenDocs();
        // A new menu is built on every call and opened anchored to the section toggle.
        new ContextMenu { ItemsSource = new object[] { about, docs, new Separator(), guide, guidePdf, folder } }.Open(SectionAbout);
    }

    /// <summary>
    /// Only the language code "ru" picks the Russian guide; every other code gets the English one.
    /// </summary>
    void OpenGuide()
    {
        string docs = DocsFolder();
        if (docs == null) { Say("Папка docs не найдена ни рядом с программой, ни выше."); return; }
        string file = Path.Combine(docs, Lang.Code == "ru" ? "USER_GUIDE_RU.md" : "USER_GUIDE_EN.md");
        if (!File.Exists(file)) { Say(Lang.F("нет файла {0}", file)); return; }
        // Shell execute hands the file to whatever app is associated with .md; a launch failure is
        // reported through `Say` instead of being thrown.
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
        catch (Exception ex) { Say(ex.Message); }
    }

    /// <summary>
    /// The PDF name is built from the language, then a look suffix and ".pdf", inside docs/PDF.
    /// </summary>
    void OpenGuidePdf()
    {
        string docs = DocsFolder();
        if (docs == null) { Say("Папка docs не найдена ни рядом с программой, ни выше."); return; }
        string name = Lang.Code == "ru" ? "USER_GUIDE_RU" : "USER_GUIDE_EN";
        // текущий вид первым; если файла под ним нет — берём любой, что есть
        string file = (Light ? new[] { "light-sand", "dark" } : new[] { "dark", "light-sand" })
            .Select(look => Path.Combine(docs, "PDF", name + "." + look + ".pdf")).FirstOrDefault(File.Exists);
        // The message names a plain USER_GUIDE_xx.pdf, not the two variants actually tried.
        if (file == null) { Say(Lang.F("нет файла {0}", Path.Combine(docs, "PDF", name + ".pdf"))); return; }
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
        catch (Exception ex) { Say(ex.Message); }
    }

    /// <summary>
    /// Walks from the program folder up through each parent to the drive root and returns the first
    /// "docs" subfolder found. It returns null only after the root has no parent.
    /// </summary>
    static string DocsFolder()
    {
        // как и FindAsset: назад, чтобы сработало и из папки установки, и из dev-запуска
        for (DirectoryInfo d = new(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string p = Path.Combine(d.FullName, "docs");
            if (Directory.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Column 0 is a fixed 190 wide for the keys, and the caption fills the rest. Several keys wrap
    /// inside the `WrapPanel` when they don't fit.
    /// </summary>
    void KeyRow(string what, params string[] keys)
    {
        Grid g = new() { ColumnDefinitions = new ColumnDefinitions("190,*") };
        WrapPanel toKeys = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 4,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // Every key string goes through `Lang.T` and gets its own "kbd"-styled border, so mouse
        // actions listed as keys are translated too.
        foreach (var k in keys) { var b = new Border(); b.Classes.Add("kbd"); b.Child = new TextBlock { Text = Lang.T(k) }; toKeys.Children.Add(b); }
        g.Children.Add(toKeys);
        var caption = new TextBlock { Text = Lang.T(what), TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(caption, 1); g.Children.Add(caption);
        // The whole row is styled as "keyrow" and appended via `Add`, into the group most recently
        // opened with `Open`.
        Border row = new(); row.Classes.Add("keyrow"); row.Child = g; Add(row);
    }

    /// <summary>
    /// Groups appear in each column in the order of their `Open` calls: three on the left, then
    /// three on the right.
    /// </summary>
    void FillDocs()
    {
        Head("ГОРЯЧИЕ КЛАВИШИ");
        var (left, right) = Columns();
        Open(left, "НАВИГАЦИЯ");
        KeyRow("другая панель; активная (морская рамка) — источник, вторая — приёмник", "Tab");
        KeyRow("войти в папку или в архив, открыть файл", "Enter", "двойной щелчок");
        KeyRow("уровень вверх; курсор встаёт на папку, из которой вышли", "Backspace");
        KeyRow("назад и вперёд по папкам этой вкладки; боковые кнопки мыши — тоже", "Alt+←", "Alt+→");
        KeyRow("плоский вид: все файлы всех подпапок одним списком; F5 кладёт их с подпапками", "Ctrl+B");
        KeyRow("в начало и в конец списка", "Home", "End");
        KeyRow("перечитать панель", "Ctrl+R");
        KeyRow("список дисков: левая панель, правая; буква — сразу диск", "Alt+F1", "Alt+F2");
        KeyRow("скрытые и системные файлы: показать или спрятать", "Ctrl+H");
        KeyRow("поиск: имя, типы, время, выражение — найденное плоским списком; Esc — назад", "Ctrl+F", "Alt+F7");
        KeyRow("сузить список: остаются имена с этим текстом; Esc — снять", "F");
        KeyRow("последняя открытая папка на этом диске, как в TC", "кнопка диска");
        Open(left, "ОТМЕТКА");
        KeyRow("отметить строку и шагнуть вниз; у папки посчитать размер", "Пробел", "Insert");
        KeyRow("точный размер в байтах — внизу панели", "Shift+Пробел");
        KeyRow("отметить строку мышью", "колонка точек");
        KeyRow("отметить всё или снять всё", "Ctrl+A");
        KeyRow("обратить отметку файлов; папки не трогаются", "* цифровой");
        KeyRow("размеры всех папок списка", "Alt+Shift+Enter");
        KeyRow("отметить по своей маске: *.zip 2026-* *aud*", "✱");
        KeyRow("снять фильтр масок", "Esc");
        Open(left, "ОКНО");
        KeyRow("эта памятка", "F1");
        KeyRow("закрыть раздел, назад к панелям", "Esc");
        KeyRow("поменять панели местами", "Ctrl+U", "⇄");
        KeyRow("выход", "Alt+F4");
        Open(right, "ФАЙЛЫ");
        KeyRow("переименовать", "F2");
        KeyRow("открыть в редакторе", "F4");
        KeyRow("новый файл: имя и расширение, сразу в редактор", "Shift+F4");
        KeyRow("в буфер Windows: копировать, вырезать — вставить можно и в Проводнике", "Ctrl+C", "Ctrl+X");
        KeyRow("вставить из буфера сюда — и то, что скопировано в Проводнике", "Ctrl+V");
        KeyRow("копировать в соседнюю панель", "F5");
        KeyRow("перенести в соседнюю панель", "F6");
        KeyRow("новая папка", "F7");
        KeyRow("удалить в корзину", "F8");
        KeyRow("удалить насовсем", "Shift+Del");
        KeyRow("остановить операцию (СТОП)", "Esc");
        KeyRow("имена отмеченного в буфер обмена", "Ctrl+Shift+N", "ИМЕНА");
        KeyRow("полные пути отмеченного в буфер обмена", "Ctrl+Shift+P", "ПУТИ");
        KeyRow("терминал в папке; скрипт или программу — запустить, окно остаётся", "Ctrl+Enter");
        Open(right, "АРХИВЫ И СИНХРОНИЗАЦИЯ");
        KeyRow("упаковать", "Alt+F5");
        KeyRow("распаковать", "Alt+F9");
        KeyRow("войти в архив: ZIP, 7Z, RAR, TAR, ISO; внутри — как в папке, только чтение", "Enter");
        KeyRow("внутри архива: распаковать отмеченное в соседнюю панель; Ctrl+A и F5 — архив целиком", "F5");
        KeyRow("COPY: долить в соседнюю панель новое", "F11");
        KeyRow("MIRROR: сделать соседнюю панель точной копией", "F12");
        KeyRow("DIFF: окно различий папок двух панелей, до конкретных файлов; следит за папками само; с отметками — только отмеченное", "Shift+F2");
        Open(right, "ВКЛАДКИ");
        KeyRow("новая вкладка с этой же папкой", "Ctrl+T", "+");
        KeyRow("закрыть вкладку", "Ctrl+W", "двойной щелчок", "средняя кнопка");
        KeyRow("следующая вкладка", "Ctrl+Tab");
        KeyRow("предыдущая вкладка", "Ctrl+Shift+Tab");
        KeyRow("закрепить; или меню «закрепить, переименовать» — SETTINGS · ВКЛАДКИ", "правая кнопка");
        KeyRow("порядок внутри своей группы", "перетаскивание");
        _into = null;
    }

    /// <summary>
    /// `explorer.exe` is started directly, and `ArgumentList` passes the folder as one argument
    /// even when its path contains spaces.
    /// </summary>
    void OpenDocs()
    {
        // папка рядом с программой — для инсталлятора; для dev-запуска поднимаемся выше
        string folder = DocsFolder();
        if (folder == null) { Say("Папка docs не найдена ни рядом с программой, ни выше."); return; }
        try { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder }, UseShellExecute = false }); }
        catch (Exception ex) { Say(ex.Message); }
    }
    /// <summary>
    /// A minimized window reports `Minimized`, so `_beforeTray` supplies the state it had before
    /// being hidden.
    /// </summary>
    void SaveWindow()
    {
        _settings.Maximized = (WindowState == WindowState.Minimized ? _beforeTray : WindowState) == WindowState.Maximized;
        // Width and height are stored only for a normal window, so a maximized session keeps the
        // last normal size for the next restore.
        if (!_settings.Maximized) { _settings.Width = Width; _settings.Height = Height; }
        _settings.Save();
    }

    string ThemeKey => _settings.Theme;

    /// <summary>
    /// Creates and stores an empty dictionary on first use, so edits to the returned dictionary
    /// land in `_settings.Colors` and are saved with it.
    /// </summary>
    Dictionary<string, string> Overrides(string theme)
    {
        if (!_settings.Colors.TryGetValue(theme, out var d)) _settings.Colors[theme] = d = new();
        return d;
    }

    /// <summary>
    /// Sizes are set before the fonts and grain are applied, then colours, then zebra and the
    /// backdrop.
    /// </summary>
    void ApplyLook()
    {
        App.UiSize = _settings.UiSize;
        App.PanelSize = _settings.PanelSize;
        App.LoadWebFonts();
        App.SetFonts(_settings.UiFont, _settings.PanelFont);
        App.SetGrain(CurrentGrain);
        GlassToggle.IsChecked = _settings.Glass;
        // Keys starting with "@" or "rule:" are not treated as colours. Values that don't parse as
        // a colour are skipped without a message.
        foreach (var (theme, d) in _settings.Colors)
            foreach (var (key, hex) in d)
                if (!key.StartsWith("@") && !key.StartsWith("rule:") && Color.TryParse(hex, out var c)) App.SetColour(theme, key, c);
        App.SetZebra(_settings.Zebra, ThemeKey);
        ApplyBackdrop();
        // эффект есть, только когда окно действительно полупрозрачное (у Mica бывает отказ редко)
        PropertyChanged += (_, e) => { if (e.Property == TopLevel.ActualTransparencyLevelProperty) UpdateGlass(); };
        // при открытом разделе дыры закрываются сами, а окно не выкладывается заново
        LayoutUpdated += (_, _) => { if (_holes) CutHoles(); };
    }

    /// <summary>
    /// Glass and non-glass modes keep separate grain values, so toggling glass switches the grain
    /// too.
    /// </summary>
    double CurrentGrain => _settings.Glass ? _settings.GlassGrain : _settings.Grain;

    void SetGlass(bool on)
    {
        _settings.Glass = on;
        GlassToggle.IsChecked = on;
        App.SetGrain(CurrentGrain);
        ApplyBackdrop();
        _settings.Save();
        // An open colours section is rebuilt from scratch so it shows the new glass state, then
        // walked by `Lang.Walk` again.
        if (_section == "colors") { SectionBody.Children.Clear(); FillColors(); Lang.Walk(SectionBody); }
    }

    void ApplyBackdrop()
    {
        // Example: glass on with backdrop "mica" asks for Mica, then AcrylicBlur, then None. Any
        // unknown backdrop string, or glass off, asks for None only.
        WindowTransparencyLevel[] wanted = _settings.Glass ? _settings.Backdrop switch
        {
            // стекло задумано эффектным, и выбор обычного блюра не запрещаем —
            // но Mica, если она есть, даёт глубже и мягче
            "mica" => [WindowTransparencyLevel.Mica, WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.None],
            "acrylic" => [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.None],
            _ => [WindowTransparencyLevel.None]
        } : [WindowTransparencyLevel.None];
        // The hint is only a request; `UpdateGlass` then checks what the platform actually
        // granted.
        TransparencyLevelHint = wanted;
        UpdateGlass();
    }

    void UpdateGlass()
    {
        // то, что на самом деле выдала винда, а не то, что попросили:
        // Mica не везде есть, и тогда стекло надо собрать из доступного
        bool on = _settings.Glass && ActualTransparencyLevel != WindowTransparencyLevel.None;
        // Holes are used only when glass really took effect and panels-only mode is set. In that
        // mode `App.Glass` receives false for its second and third flags.
        _holes = on && _settings.BackdropPanelsOnly;
        App.Glass(on, on && !_holes, on && !_holes, _settings.BackdropDensity);
        LeftPanel.SetGlassHole(_holes);
        RightPanel.SetGlassHole(_holes);
        if (_holes) CutHoles();
        else { ChromeBg.Clip = null; _holesAt = ""; }
    }

    void CutHoles()
    {
        var bounds = new Rect(ChromeBg.Bounds.Size);
        // дыра под панели — только когда они видны; иначе под них мотается и прозрачность нижнего разделителя
        Control[] panels = SectionHost.IsVisible ? [] : [LeftPanel.ListArea, RightPanel.ListArea];
        var holes = new List<Rect>();
        foreach (var p in panels)
            if (p.TranslatePoint(new Point(), ChromeBg) is { } at) holes.Add(new Rect(at, p.Bounds.Size));
        // The key combines the chrome size with every hole rectangle; an unchanged layout gives
        // the same string and skips building new geometry.
        string key = bounds + "|" + string.Join("|", holes);
        if (key == _holesAt) return;
        _holesAt = key;
        var all = new GeometryGroup();
        foreach (var h in holes) all.Children.Add(new RectangleGeometry(h));
        // The clip is the full chrome rectangle minus every hole, so only the file lists show the
        // backdrop through.
        ChromeBg.Clip = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(bounds), all);
    }

    void SaveLookSoon()
    {
        // ползунок шумит и тянет сохранение по диску каждые несколько пикселей;
        // одно после того, как ручку отпустили
        _lookSave ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background,
            (_, _) =>
            {
                _lookSave.Stop();
                _settings.Save();
            });
        // Stop then Start restarts the 600 ms wait. Example: calls at 0, 200 and 400 ms give one
        // save at about 1000 ms.
        _lookSave.Stop();
        _lookSave.Start();
    }

    /// <summary>
    /// Both panels and `_palette` get the same palette object. The mask editor is updated only once
    /// `_masksReady` is set.
    /// </summary>
    void RepaintRows()
    {
        var p = LoadPalette();
        LeftPanel.SetPalette(p); RightPanel.SetPalette(p);
        _palette = p;
        if (_masksReady) Masks.SetPalette(p);
    }
}
