using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PrivaVo.Core;
using Shapes = Avalonia.Controls.Shapes;

namespace PrivaVo.Views;

public partial class FilePanel
{
    /// <summary>
    /// Assigned only in InitializeComponent, as in MainWindow.
    /// </summary>
    private Border Frame = null!;
    private Border FrameFill = null!;
    private StackPanel DriveRow = null!;
    private ToggleButton DrivesButton = null!;
    private ToggleButton DriveMenuButton = null!;
    private StackPanel Drives = null!;
    private ScrollViewer TabScroller = null!;
    private WrapPanel Tabs = null!;
    private StackPanel TabAddHost = null!;
    private StackPanel ToolsLeft = null!;
    private Button UpButton = null!;
    private Button BackButton = null!;
    private Button ForwardButton = null!;
    private Button ReloadButton = null!;
    private Button InvertButton = null!;
    private Button MaskButton = null!;
    private TextBox MaskBox = null!;
    private Button MaskApply = null!;
    private Button MaskAdd = null!;
    private Button MaskClear = null!;
    private ToggleButton FlatView = null!;
    private ToggleButton DetailView = null!;
    private ToggleButton SimpleView = null!;
    private Button NewFileButton = null!;
    private StackPanel LibraryBar = null!;
    private ComboBox LibraryBox = null!;
    private Button SavePanelButton = null!;
    private Button SaveBothButton = null!;
    private Button ImportButton = null!;
    private StackPanel Crumbs = null!;
    private Border FilterChip = null!;
    private TextBlock FilterText = null!;
    private Button FilterClear = null!;
    private TextBox QuickBox = null!;
    private DataGrid List = null!;
    private TextBlock Status = null!;

    /// <summary>Follows the resource, so a theme or font switch reaches the control.</summary>
    private static void Res(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    private static Style Look(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value is string key ? new DynamicResourceExtension(key) : value));
        return style;
    }

    /// <summary>
    /// Builds the panel tree in code, top to bottom: sources row, tabs, tools with the library,
    /// crumbs with the filter chip and quick filter, the file list, the status line. FrameFill lies
    /// under the rows and is the plate of the transparent mode (see SetGlassHole).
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

        Shapes.Path Icon(string data) => new() { Classes = { "icon" }, Data = Geometry.Parse(data) };

        Button Tool(string name, string tip, string data)
        {
            var b = Named(new Button { Content = Icon(data), Focusable = false }, name);
            b.Classes.Add("tool");
            Tip(b, tip);
            return b;
        }

        ToggleButton Switch(string name, string tip, object content)
        {
            var t = Named(new ToggleButton { Content = content, Focusable = false }, name);
            t.Classes.Add("switch");
            if (content is Shapes.Path) t.Classes.Add("icon");
            Tip(t, tip);
            return t;
        }

        Button Small(string name, string text)
        {
            var b = Named(new Button { Content = text }, name);
            b.Classes.Add("small");
            return b;
        }

        // Классы, которые рисуют только строки и рамку панели.
        Styles.Add(Look(x => x.OfType<Border>().Class("frame"),
            (Border.BackgroundProperty, "PanelBg"), (Border.BorderBrushProperty, "BorderSoft"),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(6))));
        Styles.Add(Look(x => x.OfType<Border>().Class("frame").Class("active"), (Border.BorderBrushProperty, "SeaActive")));
        Styles.Add(Look(x => x.OfType<Border>().Class("frame").Class("glass"), (Border.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(Look(x => x.OfType<ToggleButton>().Class("pinned"),
            (ToggleButton.BackgroundProperty, "PinBg"), (ToggleButton.BorderBrushProperty, "PinBorder"), (ToggleButton.BorderThicknessProperty, new Thickness(1))));
        Styles.Add(Look(x => x.OfType<Border>().Class("vsep"),
            (WidthProperty, 1.0), (MarginProperty, new Thickness(4, 3)), (Border.BackgroundProperty, "BorderSoft")));
        Styles.Add(Look(x => x.OfType<DataGridRow>().Class("odd"), (DataGridRow.BackgroundProperty, "Zebra")));
        Styles.Add(Look(x => x.OfType<DataGridColumnHeader>(), (DataGridColumnHeader.FontSizeProperty, "FontHeader"),
            (DataGridColumnHeader.PaddingProperty, new Thickness(3, 0, 0, 0))));
        Styles.Add(Look(x => x.OfType<DataGridCell>(), (DataGridCell.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Look(x => x.OfType<TextBlock>().Class("sep"),
            (TextBlock.ForegroundProperty, "TextMuted"), (VerticalAlignmentProperty, VerticalAlignment.Center),
            (MarginProperty, new Thickness(2, 0))));
        Styles.Add(Look(x => x.OfType<Button>().Class("crumb"),
            (Button.BackgroundProperty, Brushes.Transparent), (Button.BorderThicknessProperty, new Thickness(0)),
            (Button.PaddingProperty, new Thickness(3, 1)), (MinHeightProperty, 0.0)));
        Styles.Add(Look(x => x.OfType<Button>().Class("crumb").Class("last"), (Button.FontWeightProperty, FontWeight.SemiBold)));

        // Источники: список дисков, меню источников, кнопки дисков
        DrivesButton = Switch("DrivesButton", "Список дисков.", Icon(MenuGlyphs["hard-drive"]));
        DriveMenuButton = Switch("DriveMenuButton", "Меню дисков и папок (Alt+F1, Alt+F2): буква — сразу туда.",
            Icon("M 2.5,3.75 L 5,6.25 L 7.5,3.75"));
        Drives = Named(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 }, "Drives");
        DriveRow = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(6, 0, 6, 4),
            Children = { DrivesButton, DriveMenuButton, Drives }
        }, "DriveRow");

        // Вкладки
        Tabs = Named(new WrapPanel { Orientation = Orientation.Horizontal }, "Tabs");
        TabScroller = Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = Tabs
        }, "TabScroller");
        TabAddHost = Named(new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top }, "TabAddHost");
        Grid.SetColumn(TabAddHost, 1);
        var tabRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(6, 0, 6, 4),
            Children = { TabScroller, TabAddHost }
        };

        // Инструменты панели
        UpButton = Tool("UpButton", "На папку выше (Backspace).", "M 5,8.75 V 1.25 M 1.875,4.375 L 5,1.25 L 8.125,4.375");
        BackButton = Tool("BackButton", "Назад (Alt+←, кнопка мыши «назад»).", "M 8.75,5 H 1.25 M 4.375,1.875 L 1.25,5 L 4.375,8.125");
        ForwardButton = Tool("ForwardButton", "Вперёд (Alt+→, кнопка мыши «вперёд»).", "M 1.25,5 H 8.75 M 5.625,1.875 L 8.75,5 L 5.625,8.125");
        ReloadButton = Tool("ReloadButton", "Перечитать папку (Ctrl+R).",
            "M 1.25,5 a 3.75,3.75 0 1 0 3.75,-3.75 a 4.062,4.062 0 0 0 -2.808,1.142 L 1.25,3.333 M 1.25,1.25 v 2.083 h 2.083");
        InvertButton = Tool("InvertButton", "Обратить отметки файлов (*).",
            "M 0.833,5 A 4.167,4.167 0 1 0 9.167,5 A 4.167,4.167 0 1 0 0.833,5 M 5,0.833 V 9.167");

        MaskBox = Named(new TextBox { Width = 220, PlaceholderText = "*.jpg; *.png" }, "MaskBox");
        MaskApply = Small("MaskApply", "ОТМЕТИТЬ");
        Tip(MaskApply, "Отметить подходящие, с остальных снять (Enter).");
        MaskAdd = Small("MaskAdd", "ДОБАВИТЬ");
        Tip(MaskAdd, "Отметить подходящие, остальные оставить как были.");
        MaskClear = Small("MaskClear", "СНЯТЬ");
        Tip(MaskClear, "Снять все отметки.");
        MaskButton = Tool("MaskButton", "Отметить по маске.", "M 5,1.25 v 7.5 M 1.75,3.125 l 6.5,3.75 M 1.75,6.875 l 6.5,-3.75");
        MaskButton.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "ОТМЕТИТЬ ПО МАСКЕ", Classes = { "caption" } },
                    MaskBox,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { MaskApply, MaskAdd, MaskClear } }
                }
            }
        };

        FlatView = Switch("FlatView", "Все файлы подпапок одним списком (Ctrl+B).",
            Icon("M 1.25,1.25 v 6.667 h 2.083 M 1.25,4.583 h 2.083 M 5,1.667 h 3.75 M 5,4.583 h 3.75 M 5,7.917 h 3.75"));
        DetailView = Switch("DetailView", "Подробно: имя, тип, дата, время, размер.",
            Icon("M 1.25,2.083 h 7.5 M 1.25,5 h 7.5 M 1.25,7.917 h 7.5 M 5.833,1.25 v 7.5"));
        SimpleView = Switch("SimpleView", "Только имена.", Icon("M 1.25,2.083 h 4.167 M 1.25,5 h 4.167 M 1.25,7.917 h 4.167"));
        NewFileButton = Tool("NewFileButton", "Новый файл (Shift+F4).",
            "M 2.5,9.167 a 0.833,0.833 0 0 1 -0.833,-0.833 V 1.667 a 0.833,0.833 0 0 1 0.833,-0.833 h 3.333 L 8.333,3.333 v 5 a 0.833,0.833 0 0 1 -0.833,0.833 Z M 5,4.583 v 2.5 M 3.75,5.833 h 2.5");
        ToolsLeft = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Children = { UpButton, BackButton, ForwardButton, ReloadButton, InvertButton, MaskButton, FlatView, DetailView, SimpleView, NewFileButton }
        }, "ToolsLeft");

        LibraryBox = Named(new ComboBox
        {
            Width = 150,
            PlaceholderText = "БИБЛИОТЕКА",
            ItemTemplate = BookmarkRowTemplate,
            SelectionBoxItemTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock()),
            MaxDropDownHeight = 520,
            MinHeight = 24,
            Padding = new Thickness(8, 2, 0, 2),
            VerticalAlignment = VerticalAlignment.Center
        }, "LibraryBox");
        Tip(LibraryBox, "Фильтры масок и сохранённые панели: выбрать — показать в панели только подходящее или вернуть панель.");
        SavePanelButton = Tool("SavePanelButton", "Сохранить эту панель в библиотеку.",
            "M 2.083,1.25 H 6.667 L 8.75,3.333 V 7.917 A 0.833,0.833 0 0 1 7.917,8.75 H 2.083 A 0.833,0.833 0 0 1 1.25,7.917 V 2.083 A 0.833,0.833 0 0 1 2.083,1.25 Z M 2.917,8.75 V 5.833 H 7.083 V 8.75 M 2.917,1.25 v 2.083 h 3.333");
        SaveBothButton = Tool("SaveBothButton", "Сохранить обе панели парой.",
            "M 2.083,1.25 H 7.917 A 0.833,0.833 0 0 1 8.75,2.083 V 7.917 A 0.833,0.833 0 0 1 7.917,8.75 H 2.083 A 0.833,0.833 0 0 1 1.25,7.917 V 2.083 A 0.833,0.833 0 0 1 2.083,1.25 Z M 5,1.25 v 7.5");
        ImportButton = Tool("ImportButton", "Импорт панелей из файла (.json, вкладки TC .tab).",
            "M 5,1.25 v 5 M 2.917,4.167 L 5,6.25 L 7.083,4.167 M 1.25,6.667 v 1.25 a 0.833,0.833 0 0 0 0.833,0.833 h 5.833 a 0.833,0.833 0 0 0 0.833,-0.833 v -1.25");
        LibraryBar = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(8, 0, 0, 0),
            Children = { LibraryBox, SavePanelButton, SaveBothButton, ImportButton }
        }, "LibraryBar");
        Grid.SetColumn(LibraryBar, 2);
        var toolRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(6, 0, 6, 4),
            Children = { ToolsLeft, LibraryBar }
        };

        // Путь, фильтр, быстрый фильтр
        Crumbs = Named(new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center }, "Crumbs");
        Res(Crumbs, TextBlock.FontSizeProperty, "FontCrumb");
        FilterText = Named(new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 320 }, "FilterText");
        FilterClear = Named(new Button { Content = Icon(MenuGlyphs["x"]), Padding = new Thickness(2, 0), Focusable = false }, "FilterClear");
        FilterClear.Classes.Add("small");
        Tip(FilterClear, "Снять фильтр (Esc).");
        FilterChip = Named(new Border
        {
            IsVisible = false,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(6, 1, 2, 1),
            CornerRadius = new CornerRadius(4),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { FilterText, FilterClear } }
        }, "FilterChip");
        FilterChip.Classes.Add("chip");
        Res(FilterChip, Border.BackgroundProperty, "AmberBg");
        Res(FilterText, TextBlock.ForegroundProperty, "AmberInk");
        Grid.SetColumn(FilterChip, 1);
        QuickBox = Named(new TextBox { IsVisible = false, Width = 160, PlaceholderText = "быстрый фильтр", Margin = new Thickness(6, 0, 0, 0) }, "QuickBox");
        Grid.SetColumn(QuickBox, 2);
        var crumbRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(6, 0, 6, 4),
            Children = { Crumbs, FilterChip, QuickBox }
        };

        // Список файлов: шесть колонок, клетки — из FilePanel.Cells.cs
        DataGridTemplateColumn Column(Func<Control> cell, DataGridLength width, int index) => new()
        {
            Header = Lang.T(ColumnTitles[index]),
            CellTemplate = new FuncDataTemplate<FileRow>((_, _) => cell()),
            Width = width,
            CanUserSort = ColumnKeys[index] != null,
            CanUserResize = index != 0,
        };
        List = Named(new DataGrid
        {
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserSortColumns = true,
            CanUserReorderColumns = true,
            CanUserResizeColumns = true,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            Margin = new Thickness(6, 0, 6, 0),
            Columns =
            {
                Column(BuildIconCell, new DataGridLength(26), 0),
                Column(BuildNameCell, new DataGridLength(1, DataGridLengthUnitType.Star), 1),
                Column(BuildExtCell, new DataGridLength(70), 2),
                Column(BuildDateCell, new DataGridLength(84), 3),
                Column(BuildTimeCell, new DataGridLength(56), 4),
                Column(BuildSizeCell, new DataGridLength(80), 5),
            }
        }, "List");
        Res(List, DataGrid.RowHeightProperty, "RowHeight");
        Res(List, DataGrid.FontSizeProperty, "FontPanel");
        Res(List, DataGrid.FontFamilyProperty, "FontGrid");
        Res(List, DataGrid.BackgroundProperty, "HeaderBg");
        Grid.SetRow(List, 4);

        Status = Named(new TextBlock { Margin = new Thickness(8, 4, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis }, "Status");
        Status.Classes.Add("status");
        Grid.SetRow(Status, 5);

        Grid.SetRow(tabRow, 1);
        Grid.SetRow(toolRow, 2);
        Grid.SetRow(crumbRow, 3);
        FrameFill = Named(new Border { IsVisible = false, IsHitTestVisible = false }, "FrameFill");
        Res(FrameFill, Border.BackgroundProperty, "PanelBg");
        Frame = Named(new Border
        {
            Padding = new Thickness(4),
            Child = new Panel
            {
                Children =
                {
                    FrameFill,
                    new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
                        Children = { DriveRow, tabRow, toolRow, crumbRow, List, Status }
                    }
                }
            }
        }, "Frame");
        Frame.Classes.Add("frame");

        Padding = new Thickness(4);
        Content = Frame;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
