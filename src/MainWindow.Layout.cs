/*
 * Builds the whole main window in code: a background layer that ignores clicks, behind a four-row
 * grid. The grid holds the top bar, the two file panels with a tool column between them, a hidden
 * section area in the panels' row that draws over them, a status row and the command buttons.
 * Named controls go both into fields and into a NameScope attached to the window at the end.
 * Colours, fonts and sizes are bound to resources through Res.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using PrivaVo.Views;
using Shapes = Avalonia.Controls.Shapes;

namespace PrivaVo;

public partial class MainWindow : Window, IReveal
{
    /// <summary>
    /// Path geometry drawn inside the tickbox border of each TickSwitch.
    /// </summary>
    private const string TickData = "M 1.5,5 L 4,7.5 L 8.5,2.5";

    /// <summary>
    /// Each field below holds null until InitializeComponent assigns it, despite the null!
    /// initialiser.
    /// </summary>
    private Border ChromeBg = null!;
    private Grid TopBar = null!;
    private TextBlock VersionText = null!;
    private ToggleButton SectionSettings = null!;
    private ToggleButton SectionMasks = null!;
    private ToggleButton SectionColors = null!;
    private StackPanel ToolStrip = null!;
    private ToggleButton VerifyBox = null!;
    private ToggleButton ThreadsBox = null!;
    private Border ThreadsSpin = null!;
    private TextBlock ThreadsText = null!;
    private RepeatButton ThreadsUp = null!;
    private RepeatButton ThreadsDown = null!;
    private ToggleButton DirectBox = null!;
    private ToggleButton HiddenButton = null!;
    private ToggleButton FontSmaller = null!;
    private ToggleButton FontNormal = null!;
    private ToggleButton FontLarger = null!;
    private ToggleButton RowsLoose = null!;
    private ToggleButton RowsNormal = null!;
    private ToggleButton RowsDense = null!;
    private Button LangButton = null!;
    private MenuItem LangRu = null!;
    private MenuItem LangEn = null!;
    private MenuItem LangDe = null!;
    private ToggleButton ThemeButton = null!;
    private ToggleButton GlassToggle = null!;
    private ToggleButton SectionAbout = null!;
    private Grid PanelsHost = null!;
    private FilePanel LeftPanel = null!;
    private ScrollViewer MidScroll = null!;
    private StackPanel MidBar = null!;
    private Button MidSwap = null!;
    private Button MidCopy = null!;
    private Button MidCut = null!;
    private Button MidPaste = null!;
    private Button MidNames = null!;
    private Button MidPaths = null!;
    private Button MidGoPath = null!;
    private Button MidFind = null!;
    private Button MidUnblock = null!;
    private Button MidTerminal = null!;
    private Button MidSleep = null!;
    private Button MidHibernate = null!;
    private Button MidRestart = null!;
    private Button MidShutdown = null!;
    private Button MidScreenFirst = null!;
    private Button MidScreenSecond = null!;
    private Button MidScreenClone = null!;
    private Button MidScreenExtend = null!;
    private Button MidDisplaySettings = null!;
    private Button MidWindowsTools = null!;
    private FilePanel RightPanel = null!;
    private Border SectionHost = null!;
    private ScrollViewer SectionScroll = null!;
    private StackPanel SectionBody = null!;
    private MasksView Masks = null!;
    private Button SectionClose = null!;
    private TextBlock StatusText = null!;
    /// <summary>
    /// Hidden at first; the -3 bottom margin lets the 3-pixel bar sit under the status text instead
    /// of adding height to the row.
    /// </summary>
    private ProgressBar RunBar = null!;
    private Border CountBox = null!;
    private TextBlock CountText = null!;
    private Button CountNow = null!;
    private Button CountCancel = null!;
    private Button ResetMasksButton = null!;
    private Button StopButton = null!;
    private Grid ButtonRow = null!;
    private Button RenameButton = null!;
    private Button EditButton = null!;
    private Button CopyButton = null!;
    private Button MoveButton = null!;
    private Button MkdirButton = null!;
    private Button DeleteButton = null!;
    private Button SearchButton = null!;
    private Button DiffButton = null!;
    private Button SyncCopyButton = null!;
    private Button SyncMirrorButton = null!;
    private Button SyncBiButton = null!;
    private Button PackButton = null!;
    private Button UnpackButton = null!;

    /// <summary>
    /// Binds through the resource observable rather than reading once, so the property follows
    /// later changes to the resource under key.
    /// </summary>
    private static void Res(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// Each call parses the data again and returns a fresh Path, because one control instance can
    /// have only one parent.
    /// </summary>
    private static Shapes.Path Icon(string data)
    {
        var p = new Shapes.Path { Data = Geometry.Parse(data) };
        p.Classes.Add("icon");
        return p;
    }

    /// <summary>
    /// A new Border per call for the same reason; MidBar uses seven of them to split its tool
    /// groups.
    /// </summary>
    private static Border MidSeparator()
    {
        var s = new Border();
        s.Classes.Add("midsep");
        return s;
    }

    /// <summary>
    /// Fixed 14-pixel gap between command groups in the bottom WrapPanel.
    /// </summary>
    private static Border Spacer() => new Border { Width = 14 };

    /// <summary>
    /// The local helpers name each control and register it in scope; the scope is attached and
    /// completed only after the tree is built. In the threads spinner, the arrow path ignores hit
    /// tests and sits under two transparent 11-pixel RepeatButtons, which take the clicks and
    /// repeat after 350 ms, then every 90 ms.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T control, string name) where T : StyledElement
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        ToggleButton Section(string name, string text, string tag, string tip)
        {
            var t = Named(new ToggleButton { Content = text, Tag = tag }, name);
            t.Classes.Add("switch");
            ToolTip.SetTip(t, tip);
            return t;
        }

        ToggleButton TickSwitch(string name, string text, Thickness margin)
        {
            var tick = new Shapes.Path { Data = Geometry.Parse(TickData) };
            tick.Classes.Add("tick");
            var box = new Border { Child = tick };
            box.Classes.Add("tickbox");
            var t = Named(new ToggleButton
            {
                Margin = margin,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        box,
                        new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            }, name);
            t.Classes.Add("switch");
            t.Classes.Add("amber");
            return t;
        }

        ToggleButton IconSwitch(string name, string tip, Control content, Thickness? margin = null)
        {
            var t = Named(new ToggleButton { Content = content }, name);
            t.Classes.Add("switch");
            t.Classes.Add("icon");
            if (margin is { } m) t.Margin = m;
            ToolTip.SetTip(t, tip);
            return t;
        }

        Button Tool(string name, string tip, string data, params string[] classes)
        {
            var b = Named(new Button { Content = Icon(data) }, name);
            b.Classes.Add("tool");
            b.Classes.Add("mid");
            b.Classes.AddRange(classes);
            ToolTip.SetTip(b, tip);
            return b;
        }

        Button Command(string name, string title, string hint, string tip, params string[] classes)
        {
            var h = new TextBlock { Text = hint };
            h.Classes.Add("hint");
            var b = Named(new Button
            {
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = title, HorizontalAlignment = HorizontalAlignment.Center },
                        h
                    }
                }
            }, name);
            b.Classes.AddRange(classes);
            ToolTip.SetTip(b, tip);
            return b;
        }

        RepeatButton Spin(string name) => Named(new RepeatButton
        {
            Delay = 350,
            Interval = 90,
            Width = 16,
            Height = 11,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        }, name);

        Button Small(string name, string text)
        {
            var b = Named(new Button { Content = text }, name);
            b.Classes.Add("small");
            return b;
        }

        Title = "PrivaVo";
        Width = 1400;
        Height = 776;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Transparent;
        Res(this, ForegroundProperty, "TextMain");
        Res(this, FontFamilyProperty, "FontUi");
        base.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://PrivaVo/Assets/app.ico")));
        Res(this, FontSizeProperty, "FontBase");

        // Фон окна
        ChromeBg = Named(new Border { IsHitTestVisible = false, Child = new Border() }, "ChromeBg");
        Res(ChromeBg, Border.BackgroundProperty, "AppBg");
        Res((Border)ChromeBg.Child!, Border.BackgroundProperty, "Grain"); // зерно поверх фона окна

        // Верхняя полоса
        var appTitle = new TextBlock { Text = "PRIVAVO", FontWeight = FontWeight.SemiBold };
        Res(appTitle, TextBlock.FontSizeProperty, "FontSwitch");
        VersionText = Named(new TextBlock(), "VersionText");
        VersionText.Classes.Add("caption");
        var titleBox = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 3),
            IsVisible = false,
            Children = { appTitle, VersionText }
        };
        Grid.SetColumn(titleBox, 0);

        SectionSettings = Section("SectionSettings", "SETTINGS", "settings", "Настройки программы.");
        SectionMasks = Section("SectionMasks", "MASKS", "masks", "Свои наборы масок, группы и закреплённое.");
        SectionColors = Section("SectionColors", "COLORS", "colors", "Раскраска строк по правилам темы Total Commander.");
        var sections = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { SectionSettings, SectionMasks, SectionColors }
        };
        Grid.SetColumn(sections, 1);

        ToolStrip = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3)
        }, "ToolStrip");
        Grid.SetColumn(ToolStrip, 2);

        VerifyBox = TickSwitch("VerifyBox", "BLAKE3", new Thickness(0, 0, 12, 3));
        ToolTip.SetTip(VerifyBox, "Проверка копий по BLAKE3: после копирования источник и копия читаются ещё раз и сравниваются; копия читается с диска, мимо кэша. Перенос с проверкой удаляет исходный файл только после совпадения. Дольше: каждый файл читается дважды.");
        ThreadsBox = TickSwitch("ThreadsBox", "MT", new Thickness(0, 0, 4, 3));

        ThreadsText = Named(new TextBlock
        {
            Text = "8",
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }, "ThreadsText");
        Grid.SetColumn(ThreadsText, 1);
        Res(ThreadsText, TextBlock.FontSizeProperty, "FontSwitch");
        Res(ThreadsText, TextBlock.ForegroundProperty, "TextMuted");

        var arrows = new Shapes.Path
        {
            Data = Geometry.Parse("M 1,4 L 4,1 L 7,4 M 1,10 L 4,13 L 7,10"),
            Width = 8,
            Height = 14,
            Stretch = Stretch.None,
            IsHitTestVisible = false
        };
        Res(arrows, Shapes.Shape.StrokeProperty, "TextMuted");
        arrows.StrokeThickness = 1.2;
        arrows.HorizontalAlignment = HorizontalAlignment.Center;
        arrows.VerticalAlignment = VerticalAlignment.Center;

        ThreadsUp = Spin("ThreadsUp");
        ThreadsDown = Spin("ThreadsDown");
        var spinButtons = new Panel
        {
            Width = 16,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { arrows, new StackPanel { Children = { ThreadsUp, ThreadsDown } } }
        };
        Grid.SetColumn(spinButtons, 3);

        ThreadsSpin = Named(new Border
        {
            Width = 46,
            Height = 24,
            Margin = new Thickness(0, 0, 12, 3),
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto,*"),
                Children = { ThreadsText, spinButtons }
            }
        }, "ThreadsSpin");
        Res(ThreadsSpin, Border.BackgroundProperty, "SwitchBg");
        Res(ThreadsSpin, Border.BorderBrushProperty, "SwitchBorder");

        DirectBox = TickSwitch("DirectBox", "БЕЗ КЭША", new Thickness(0, 0, 12, 3));

        HiddenButton = IconSwitch("HiddenButton",
            "Скрытые и системные файлы: горит — показаны, погашено — спрятаны, как в Проводнике. Для обеих панелей сразу (Ctrl+H).",
            Icon("M 0.859,5.145 a 0.417,0.417 0 0 1 0,-0.29 a 4.479,4.479 0 0 1 8.282,0 a 0.417,0.417 0 0 1 0,0.29 a 4.479,4.479 0 0 1 -8.282,0 M 3.75,5 A 1.25,1.25 0 1 0 6.25,5 A 1.25,1.25 0 1 0 3.75,5"),
            new Thickness(0, 0, 12, 3));
        FontSmaller = IconSwitch("FontSmaller", "Шрифт: мельче.",
            new TextBlock { Text = "Aa", FontSize = 10 });
        FontNormal = IconSwitch("FontNormal", "Шрифт: обычный — как в Sync Tools, удобно при масштабе экрана 125% и выше.",
            new TextBlock { Text = "Aa", FontSize = 12.5 });
        FontLarger = IconSwitch("FontLarger", "Шрифт: крупнее — для экранов с масштабом 100%.",
            new TextBlock { Text = "Aa", FontSize = 15 }, new Thickness(0, 0, 12, 3));
        RowsLoose = IconSwitch("RowsLoose", "Строки: свободно — интервал как в проводнике. Шрифт не меняется.",
            Icon("M 2.083,5 h 5.833"));
        RowsNormal = IconSwitch("RowsNormal", "Строки: обычно — чуть плотнее проводника.",
            Icon("M 2.083,3.75 L 7.917,3.75 M 2.083,6.25 L 7.917,6.25"));
        RowsDense = IconSwitch("RowsDense", "Строки: плотно — больше всего файлов на экране. Шрифт не меняется.",
            Icon("M 1.667,2.083 h 6.667 M 1.667,5 h 6.667 M 1.667,7.917 h 6.667"), new Thickness(0, 0, 12, 3));

        LangRu = Named(new MenuItem { Header = "RU · Русский" }, "LangRu");
        LangEn = Named(new MenuItem { Header = "EN · English" }, "LangEn");
        LangDe = Named(new MenuItem { Header = "DE · Deutsch" }, "LangDe");
        LangButton = Named(new Button
        {
            Margin = new Thickness(0, 0, 12, 3),
            Flyout = new MenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                Items = { LangRu, LangEn, LangDe }
            }
        }, "LangButton");
        LangButton.Classes.Add("small");
        ToolTip.SetTip(LangButton, "Язык интерфейса: RU, EN, DE.");

        ThemeButton = IconSwitch("ThemeButton",
            "Тема: Briterel Vault Dark (по умолчанию), Briterel Dark, Briterel Code Dark или Briterel Light.",
            Icon("M 3.333,5 A 1.667,1.667 0 1 0 6.667,5 A 1.667,1.667 0 1 0 3.333,5 M 5,0.833 v 0.833 M 5,8.333 v 0.833 M 2.054,2.054 l 0.588,0.588 M 7.358,7.358 l 0.588,0.588 M 0.833,5 h 0.833 M 8.333,5 h 0.833 M 2.642,7.358 l -0.588,0.588 M 7.946,2.054 l -0.588,0.588"),
            new Thickness(0, 0, 0, 3));
        GlassToggle = IconSwitch("GlassToggle",
            "Прозрачность Windows 11. Нажата — прозрачный набор из COLORS (ACRYLIC или MICA, своё зерно и плотность фона), отжата — плотное окно.",
            Icon("M 3.333,3.75 A 2.917,2.917 0 1 0 9.167,3.75 A 2.917,2.917 0 1 0 3.333,3.75 M 0.833,6.25 A 2.917,2.917 0 1 0 6.667,6.25 A 2.917,2.917 0 1 0 0.833,6.25"),
            new Thickness(6, 0, 0, 3));
        SectionAbout = Section("SectionAbout", "ABOUT", "about", "О программе, горячие клавиши (F1), руководство и папка документации.");
        SectionAbout.Margin = new Thickness(12, 0, 0, 3);

        var options = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                VerifyBox, ThreadsBox, ThreadsSpin, DirectBox, HiddenButton,
                FontSmaller, FontNormal, FontLarger, RowsLoose, RowsNormal, RowsDense,
                LangButton, ThemeButton, GlassToggle, SectionAbout
            }
        };
        Grid.SetColumn(options, 3);

        TopBar = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(2, 0, 0, 8),
            Children = { titleBox, sections, ToolStrip, options }
        }, "TopBar");
        Grid.SetRow(TopBar, 0);

        // Панели и средняя колонка
        LeftPanel = Named(new FilePanel(), "LeftPanel");
        Grid.SetColumn(LeftPanel, 0);
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);

        MidSwap = Tool("MidSwap", "Поменять панели местами (Ctrl+U): вкладки, папки, отметки и фильтры.",
            "M 3.333,1.25 L 1.667,2.917 l 1.667,1.667 M 1.667,2.917 h 6.667 M 6.667,8.75 l 1.667,-1.667 l -1.667,-1.667 M 8.333,7.083 H 1.667");
        MidCopy = Tool("MidCopy", "Копировать в буфер Windows (Ctrl+C): отмеченное в активной панели или строку под курсором. Вставить можно здесь (Ctrl+V) или в Проводнике.",
            "M 4.167,3.333 H 8.333 A 0.833,0.833 0 0 1 9.167,4.167 V 8.333 A 0.833,0.833 0 0 1 8.333,9.167 H 4.167 A 0.833,0.833 0 0 1 3.333,8.333 V 4.167 A 0.833,0.833 0 0 1 4.167,3.333 Z M 1.667,6.667 c -0.458,0 -0.833,-0.375 -0.833,-0.833 V 1.667 c 0,-0.458 0.375,-0.833 0.833,-0.833 h 4.167 c 0.458,0 0.833,0.375 0.833,0.833");
        MidCut = Tool("MidCut", "Вырезать в буфер Windows (Ctrl+X): после вставки здесь или в Проводнике файлы уйдут отсюда.",
            "M 1.25,2.5 A 1.25,1.25 0 1 0 3.75,2.5 A 1.25,1.25 0 1 0 1.25,2.5 M 3.383,3.383 L 5,5 M 8.333,1.667 L 3.383,6.617 M 1.25,7.5 A 1.25,1.25 0 1 0 3.75,7.5 A 1.25,1.25 0 1 0 1.25,7.5 M 6.167,6.167 L 8.333,8.333");
        MidPaste = Tool("MidPaste", "Вставить из буфера Windows в папку активной панели (Ctrl+V): то, что скопировано или вырезано здесь или в Проводнике. Идёт очередью, как F5 и F6.",
            "M 4.583,5.833 h 4.167 M 6.667,1.667 h 0.833 a 0.833,0.833 0 0 1 0.833,0.833 v 0.56 M 7.083,7.5 l 1.667,-1.667 l -1.667,-1.667 M 3.333,1.667 H 2.5 a 0.833,0.833 0 0 0 -0.833,0.833 v 5.833 a 0.833,0.833 0 0 0 0.833,0.833 h 5 a 0.833,0.833 0 0 0 0.747,-0.464 M 3.75,0.833 H 6.25 A 0.417,0.417 0 0 1 6.667,1.25 V 2.083 A 0.417,0.417 0 0 1 6.25,2.5 H 3.75 A 0.417,0.417 0 0 1 3.333,2.083 V 1.25 A 0.417,0.417 0 0 1 3.75,0.833 Z");
        MidNames = Tool("MidNames", "Имена отмеченного в активной панели (или строки под курсором) в буфер обмена: по одному на строку, без кавычек (Ctrl+Shift+N).",
            "M 6.25,2.083 h 2.5 M 6.25,5 h 2.5 M 1.25,7.917 h 7.5 M 1.25,5 l 1.48,-3.218 a 0.208,0.208 0 0 1 0.372,0 L 4.583,5 M 1.633,4.167 h 2.567");
        MidPaths = Tool("MidPaths", "Полные пути отмеченного в активной панели (или строки под курсором) в буфер обмена: по одному на строку, без кавычек и косой в конце (Ctrl+Shift+P).",
            "M 1.25,7.917 A 1.25,1.25 0 1 0 3.75,7.917 A 1.25,1.25 0 1 0 1.25,7.917 M 3.75,7.917 h 3.542 a 1.458,1.458 0 0 0 0,-2.917 h -4.583 a 1.458,1.458 0 0 1 0,-2.917 H 6.25 M 6.25,2.083 A 1.25,1.25 0 1 0 8.75,2.083 A 1.25,1.25 0 1 0 6.25,2.083");
        MidGoPath = Tool("MidGoPath", "Перейти по пути из буфера обмена: активная панель открывает папку, а путь к файлу — его папкой, с курсором на файле. Кавычки и пробелы по краям не мешают.",
            "M 0.833,3.75 V 2.083 a 0.833,0.833 0 0 1 0.833,-0.833 h 1.625 a 0.833,0.833 0 0 1 0.704,0.375 l 0.338,0.5 a 0.833,0.833 0 0 0 0.696,0.375 H 8.333 a 0.833,0.833 0 0 1 0.833,0.833 v 4.167 a 0.833,0.833 0 0 1 -0.833,0.833 H 1.667 a 0.833,0.833 0 0 1 -0.833,-0.833 v -0.417 M 0.833,5.417 h 4.167 M 3.75,6.667 l 1.25,-1.25 l -1.25,-1.25");
        MidFind = Tool("MidFind", "Быстрый фильтр активной панели (F): в списке остаются имена с набранным текстом; Esc — снять. Поиск по подпапкам — кнопка CTRL+F ПОИСК внизу.",
            "M 8.75,2.08 L 1.25,2.08 M 4.17,5 L 1.25,5 M 4.17,7.92 L 1.25,7.92 M 5.83,6.25 A 1.25,1.25 0 1 0 8.33,6.25 A 1.25,1.25 0 1 0 5.83,6.25 M 8.75,7.92 L 7.96,7.13");
        MidUnblock = Tool("MidUnblock", "Разблокировать скачанные файлы: снять с выделенных файлов активной панели метку «скачано из интернета». Содержимое и имена не меняются.",
            "M 2.083,4.583 H 7.917 A 0.833,0.833 0 0 1 8.75,5.417 V 8.333 A 0.833,0.833 0 0 1 7.917,9.167 H 2.083 A 0.833,0.833 0 0 1 1.25,8.333 V 5.417 A 0.833,0.833 0 0 1 2.083,4.583 Z M 2.917,4.583 V 2.917 a 2.083,2.083 0 0 1 4.125,-0.417");
        MidTerminal = Tool("MidTerminal", "Открыть терминал в папке активной панели. Ctrl+Enter — терминал для строки под курсором: в папке, а скрипт или программа запускаются в нём.",
            "M 2.917,4.583 l 0.833,-0.833 l -0.833,-0.833 M 4.583,5.417 h 1.667 M 2.083,1.25 H 7.917 A 0.833,0.833 0 0 1 8.75,2.083 V 7.917 A 0.833,0.833 0 0 1 7.917,8.75 H 2.083 A 0.833,0.833 0 0 1 1.25,7.917 V 2.083 A 0.833,0.833 0 0 1 2.083,1.25 Z");
        MidSleep = Tool("MidSleep", "Спящий режим — через 5 секунд, с отменой.",
            "M 7.5,2.083 h 1.667 M 8.333,1.25 v 1.667 M 8.744,5.203 a 3.75,3.75 0 1 1 -3.947,-3.947 c 0.169,-0.009 0.257,0.192 0.168,0.335 a 2.5,2.5 0 0 0 3.445,3.445 c 0.143,-0.09 0.344,-0.002 0.335,0.167");
        MidHibernate = Tool("MidHibernate", "Гибернация — через 5 секунд, с отменой: память ложится на диск, компьютер выключается, после включения всё на месте.",
            "M 4.167,8.333 l -0.521,-1.042 L 2.5,7.5 M 4.167,1.667 L 3.646,2.708 L 2.5,2.5 M 5.833,8.333 l 0.521,-1.042 L 7.5,7.5 M 5.833,1.667 l 0.521,1.042 L 7.5,2.5 M 7.083,8.75 l -1.25,-2.5 h -1.667 M 7.083,1.25 l -1.25,2.5 l 0.625,1.25 M 0.833,5 h 2.708 L 4.167,3.75 M 8.333,4.167 l -0.625,0.833 l 0.625,0.833 M 9.167,5 h -2.708 L 5.833,6.25 M 1.667,4.167 l 0.625,0.833 L 1.667,5.833 M 2.917,8.75 l 1.25,-2.5 l -0.625,-1.25 M 2.917,1.25 l 1.25,2.5 h 1.667");
        MidRestart = Tool("MidRestart", "Перезагрузить компьютер — через 15 секунд, с отменой.",
            "M 1.25,5 a 3.75,3.75 0 1 0 3.75,-3.75 a 4.062,4.062 0 0 0 -2.808,1.142 L 1.25,3.333 M 1.25,1.25 v 2.083 h 2.083",
            "danger", "rimonly");
        MidShutdown = Tool("MidShutdown", "Выключить компьютер — через 15 секунд, с отменой.",
            "M 5,0.833 v 4.167 M 7.667,2.75 a 3.75,3.75 0 1 1 -5.321,0.017",
            "danger", "rimonly");
        MidScreenFirst = Tool("MidScreenFirst", "Экраны (как Win+P): только первый экран — через 5 секунд.",
            "M 7.5,2.083 a 0.833,0.833 0 0 1 0.833,0.833 v 3.553 a 0.833,0.833 0 0 0 0.088,0.374 l 0.445,0.886 a 0.417,0.417 0 0 1 -0.375,0.604 H 1.508 a 0.417,0.417 0 0 1 -0.375,-0.604 l 0.445,-0.886 A 0.833,0.833 0 0 0 1.667,6.469 V 2.917 a 0.833,0.833 0 0 1 0.833,-0.833 Z M 8.356,6.661 H 1.644");
        MidScreenSecond = Tool("MidScreenSecond", "Экраны (как Win+P): только второй экран — через 5 секунд.",
            "M 1.667,1.25 H 8.333 A 0.833,0.833 0 0 1 9.167,2.083 V 6.25 A 0.833,0.833 0 0 1 8.333,7.083 H 1.667 A 0.833,0.833 0 0 1 0.833,6.25 V 2.083 A 0.833,0.833 0 0 1 1.667,1.25 Z M 3.333,8.75 L 6.667,8.75 M 5,7.083 L 5,8.75");
        MidScreenClone = Tool("MidScreenClone", "Экраны (как Win+P): дублировать — через 5 секунд.",
            "M 5,0.833 v 8.333 M 6.667,1.25 h 1.25 a 0.833,0.833 0 0 1 0.833,0.833 v 5.833 a 0.833,0.833 0 0 1 -0.833,0.833 h -1.25 M 3.333,8.75 H 2.083 a 0.833,0.833 0 0 1 -0.833,-0.833 V 2.083 a 0.833,0.833 0 0 1 0.833,-0.833 h 1.25");
        MidScreenExtend = Tool("MidScreenExtend", "Экраны (как Win+P): расширить — через 5 секунд.",
            "M 2.083,1.25 H 7.917 A 0.833,0.833 0 0 1 8.75,2.083 V 7.917 A 0.833,0.833 0 0 1 7.917,8.75 H 2.083 A 0.833,0.833 0 0 1 1.25,7.917 V 2.083 A 0.833,0.833 0 0 1 2.083,1.25 Z M 5,1.25 v 7.5");
        MidDisplaySettings = Tool("MidDisplaySettings", "Открыть параметры экрана Windows.",
            "M 5,7.083 v 1.667 M 5.96,3.138 l 0.385,-0.159 M 6.345,2.022 l -0.385,-0.16 M 7.022,1.345 l -0.16,-0.385 M 7.022,3.655 l -0.16,0.385 M 7.978,1.345 l 0.16,-0.385 M 8.138,4.04 l -0.159,-0.385 M 8.655,2.022 l 0.385,-0.16 M 8.655,2.978 l 0.385,0.16 M 9.167,5.417 v 0.833 a 0.833,0.833 0 0 1 -0.833,0.833 H 1.667 a 0.833,0.833 0 0 1 -0.833,-0.833 V 2.083 a 0.833,0.833 0 0 1 0.833,-0.833 h 2.917 M 3.333,8.75 h 3.333 M 6.25,2.5 A 1.25,1.25 0 1 0 8.75,2.5 A 1.25,1.25 0 1 0 6.25,2.5");
        MidWindowsTools = Tool("MidWindowsTools", "Открыть «Инструменты Windows»: очистка диска, оптимизация дисков, управление компьютером и остальное.",
            "M 6.667,5 v 1.667 M 6.667,2.5 V 1.667 a 0.833,0.833 0 0 0 -0.833,-0.833 h -1.667 a 0.833,0.833 0 0 0 -0.833,0.833 v 0.833 M 7.083,2.5 a 0.833,0.833 0 0 1 0.589,0.244 l 1.25,1.25 A 0.833,0.833 0 0 1 9.167,4.583 v 3.333 a 0.833,0.833 0 0 1 -0.833,0.833 H 1.667 a 0.833,0.833 0 0 1 -0.833,-0.833 v -3.333 a 0.833,0.833 0 0 1 0.244,-0.589 l 1.25,-1.25 A 0.833,0.833 0 0 1 2.917,2.5 Z M 0.833,5.833 h 8.333 M 3.333,5 v 1.667");

        MidBar = Named(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 3,
            Children =
            {
                MidSwap,
                MidSeparator(),
                MidCopy, MidCut, MidPaste,
                MidSeparator(),
                MidNames, MidPaths, MidGoPath,
                MidSeparator(),
                MidFind,
                MidSeparator(),
                MidUnblock, MidTerminal,
                MidSeparator(),
                MidSleep, MidHibernate, MidRestart, MidShutdown,
                MidSeparator(),
                MidScreenFirst, MidScreenSecond, MidScreenClone, MidScreenExtend,
                MidSeparator(),
                MidDisplaySettings, MidWindowsTools
            }
        }, "MidBar");
        MidScroll = Named(new ScrollViewer
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Content = MidBar
        }, "MidScroll");
        Grid.SetColumn(MidScroll, 1);

        RightPanel = Named(new FilePanel(), "RightPanel");
        Grid.SetColumn(RightPanel, 2);

        PanelsHost = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,34,*"),
            Children = { LeftPanel, splitter, MidScroll, RightPanel }
        }, "PanelsHost");
        Grid.SetRow(PanelsHost, 1);

        // Разделы SETTINGS / MASKS / COLORS / ABOUT
        SectionBody = Named(new StackPanel
        {
            Spacing = 6,
            MaxWidth = 1120,
            HorizontalAlignment = HorizontalAlignment.Left
        }, "SectionBody");
        SectionScroll = Named(new ScrollViewer
        {
            Margin = new Thickness(22, 18, 22, 18),
            Content = SectionBody
        }, "SectionScroll");
        Masks = Named(new MasksView { IsVisible = false }, "Masks");
        SectionClose = Named(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 12, 0),
            Padding = new Thickness(9, 2, 9, 2),
            Content = Icon("M 7.5,2.5 L 2.5,7.5 M 2.5,2.5 l 5,5")
        }, "SectionClose");
        SectionClose.Classes.Add("small");
        ToolTip.SetTip(SectionClose, "Закрыть раздел (Esc).");

        SectionHost = Named(new Border
        {
            IsVisible = false,
            Child = new Panel { Children = { SectionScroll, Masks, SectionClose } }
        }, "SectionHost");
        SectionHost.Classes.Add("frame");
        Grid.SetRow(SectionHost, 1);

        // Строка состояния
        StatusText = Named(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        }, "StatusText");
        StatusText.Classes.Add("status");
        var statusClip = new Border
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            OpacityMask = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Colors.Black, 0),
                    new GradientStop(Colors.Black, 0.96),
                    new GradientStop(Colors.Transparent, 1)
                }
            },
            Child = StatusText
        };
        RunBar = Named(new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 3,
            MinHeight = 3,
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 10, -3)
        }, "RunBar");
        var statusPanel = new Panel { Children = { statusClip, RunBar } };
        Grid.SetColumn(statusPanel, 0);

        CountText = Named(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        }, "CountText");
        CountNow = Small("CountNow", "СЕЙЧАС");
        CountCancel = Small("CountCancel", "ОТМЕНА");
        CountBox = Named(new Border
        {
            IsVisible = false,
            Margin = new Thickness(8, 0, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { CountText, CountNow, CountCancel }
            }
        }, "CountBox");
        CountBox.Classes.Add("countdown");
        Grid.SetColumn(CountBox, 1);

        ResetMasksButton = Small("ResetMasksButton", "× ФИЛЬТР");
        ResetMasksButton.IsVisible = false;
        ResetMasksButton.Margin = new Thickness(8, 0, 0, 0);
        ToolTip.SetTip(ResetMasksButton, "Снять фильтр масок активной панели (Esc).");
        Grid.SetColumn(ResetMasksButton, 3);

        StopButton = Named(new Button { Content = "СТОП", IsVisible = false }, "StopButton");
        StopButton.Classes.Add("warn");
        StopButton.Classes.Add("small");
        ToolTip.SetTip(StopButton, "Остановить текущую операцию и очистить очередь.");
        Grid.SetColumn(StopButton, 2);

        var statusRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(2, 6, 0, 0),
            MinHeight = 24,
            Children = { statusPanel, CountBox, ResetMasksButton, StopButton }
        };
        Grid.SetRow(statusRow, 2);

        // Кнопки команд
        RenameButton = Command("RenameButton", "F2 ПЕРЕИМЕНОВАТЬ", "в активной панели",
            "Переименовать объект под курсором в активной панели. Работает и для папок.");
        EditButton = Command("EditButton", "F4 ПРАВКА", "в редакторе",
            "Открыть файл под курсором в редакторе. Редактор выбирается в SETTINGS · РЕДАКТОР И ТЕРМИНАЛ: Microsoft Edit, micro, Блокнот или свой.");
        CopyButton = Command("CopyButton", "F5 КОПИРОВАТЬ", "в соседнюю панель",
            "Положить отмеченное в очередь на копирование в противоположную панель. Приёмник запоминается в момент нажатия. Отметок нет — берётся строка под курсором.",
            "run", "rimonly");
        MoveButton = Command("MoveButton", "F6 ПЕРЕНЕСТИ", "в соседнюю панель",
            "То же, но с удалением источника после успешной передачи.");
        MkdirButton = Command("MkdirButton", "F7 ПАПКА", "в активной панели",
            "Создать папку в активной панели.");
        DeleteButton = Command("DeleteButton", "F8 УДАЛИТЬ", "в активной панели",
            "Удалить отмеченное (или объект под курсором) в активной панели. Спрашивает подтверждение; на Windows — в корзину, с полосой хода и СТОП. Что не влезает в корзину, F8 не трогает — насовсем удаляет Shift+Del. Del — то же, что F8, плюс окно хода Windows.",
            "danger", "rimonly");
        SearchButton = Command("SearchButton", "CTRL+F ПОИСК", "в подпапках",
            "Поиск (Ctrl+F, Alt+F7): в папке активной панели и во всех подпапках. Одно поле: бейджи групп MASKS, свои расширения, слова и маски имени, /регулярные выражения/; плюс время изменения. Найденное — плоским списком в этой панели.");
        DiffButton = Command("DiffButton", "SHIFT+F2 DIFF", "сравнить",
            "Сравнить панели (Shift+F2): в обеих отмечается то, чего нет напротив, и то, что новее или другого размера; общие папки сравниваются по содержимому. Если что-то отмечено (в любой из панелей), сравниваются только отмеченные имена, и отметка остаётся на тех, что расходятся. Ничего не копируется.");
        SyncCopyButton = Command("SyncCopyButton", "F11 COPY →", "только новое",
            "Долить в противоположную панель всё, чего там нет или что старее. Ничего не удаляет — безопасная операция. Область: отмечено — только отмеченные папки и файлы, ничего не отмечено — вся открытая папка. Направление — из активной панели в противоположную.",
            "run", "rimonly");
        SyncMirrorButton = Command("SyncMirrorButton", "F12 MIRROR →", "точная копия",
            "Сделать приёмник точной копией источника: лишнее в приёмнике удаляется. Перед запуском считает, сколько удалится, и спрашивает. Область — как у COPY: отмеченное или вся папка.",
            "warn", "rimonly");
        SyncBiButton = Command("SyncBiButton", "BISYNC ⇄", "в обе стороны",
            "Двусторонняя синхронизация: изменения летят в обе стороны. Только по папке целиком — отметки не поддерживает. При первом запуске пары источник считается верным. Нужна редко — для папок, которые правят с двух машин.");
        PackButton = Command("PackButton", "ALT+F5 АРХИВ", "упаковать",
            "Упаковать отмеченное (или строку под курсором) в соседнюю панель: форматы, сжатие, шифрование, имена, SFX, проверка архива (ALT+F5).");
        UnpackButton = Command("UnpackButton", "ALT+F9 АРХИВЫ", "распаковать",
            "Распаковать отмеченные архивы: в соседнюю панель или здесь, умно или каждый в свою папку (ALT+F9).");

        var commands = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            LineSpacing = 6,
            Children =
            {
                RenameButton, EditButton, CopyButton, MoveButton, MkdirButton, DeleteButton,
                Spacer(),
                SearchButton, DiffButton, SyncCopyButton, SyncMirrorButton, SyncBiButton,
                Spacer(),
                PackButton, UnpackButton
            }
        };
        Grid.SetColumn(commands, 1);

        ButtonRow = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
            Children = { commands }
        }, "ButtonRow");
        Grid.SetRow(ButtonRow, 3);

        Content = new Panel
        {
            Children =
            {
                ChromeBg,
                new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
                    Margin = new Thickness(10),
                    Children = { TopBar, PanelsHost, SectionHost, statusRow, ButtonRow }
                }
            }
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
