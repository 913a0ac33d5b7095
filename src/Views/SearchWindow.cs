/*
 * Builds a standalone search window where the user picks a root folder, types a comma-separated
 * query, toggles mask groups or whole families, and picks a modification age. The window then runs
 * a recursive search in the background and fills a sortable table. Query state lives in `_order`
 * (badges in click order), `_groups` (toggle buttons by id) and `_familyGroups` (family key to
 * member group ids). `ShowBadges` redraws badges and chip availability, and `CheckKeys` validates
 * the typed expressions and refreshes the hint and buttons. `StartSearch` turns `Query()` into
 * tokens, runs `SearchRun.Run` on a worker thread and posts batches, progress and completion back
 * to the UI thread, dropping any post that belongs to a run no longer current. Results go to the
 * active panel as a flat list through `Feed`, or as one file through `GoTo`, while `ShowResults`
 * swaps the group palette and the table in the same layout space.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>Найти файлы по имени, типу и группе масок внутри папки и её подпапок.</summary>
public sealed class SearchWindow : Window
{
    /// <summary>
    /// Holds the saved window bounds, read by `PlaceWindow` and written and saved in the `Closing`
    /// handler.
    /// </summary>
    private readonly Settings _settings;
    private readonly MaskLibrary _library;
    /// <summary>
    /// Colours the family tiles, chips and badges, and gives each found row its text colour through
    /// `For`.
    /// </summary>
    private readonly RowPalette _palette;
    // группа → её маски; подпись и цвет группы — для бейджей в поле запроса
    private readonly Dictionary<string, List<string>> _groupMasks;
    /// <summary>
    /// Keyed by plain group ids and by family keys alike, so every id that can enter `_order` must
    /// have an entry here: `ShowBadges` and `CheckKeys` read it with the indexer, which throws on a
    /// missing key.
    /// </summary>
    private readonly Dictionary<string, (string Tag, IBrush? Ink)> _groupLook = new();
    /// <summary>
    /// Toggle buttons keyed the same way as `_groupLook`: a family head tile sits under `FamilyKey`
    /// plus the family id, and each group chip sits under its own id.
    /// </summary>
    private readonly Dictionary<string, ToggleButton> _groups = new();
    // Что набрано плитками, бейджами в поле: по порядку нажатия — оно же порядок групп в запросе.
    private readonly List<string> _order = new();
    // Плитка семейства запрашивает ВСЕ его группы разом: его бейдж несёт вместо id группы
    // вот такой ключ; состав читается здесь, когда запрос собирается.
    private readonly Dictionary<string, List<string>> _familyGroups = new();
    /// <summary>
    /// This prefix keeps family keys apart from group ids in the shared dictionaries; `ShowBadges`
    /// checks for it to draw a family badge in capitals.
    /// </summary>
    private const string FamilyKey = "family:";
    /// <summary>
    /// One toggle per `AgeLimit`. The click handlers keep one checked, and `Query` reads the first
    /// checked one, falling back to the default `AgeLimit` if none is.
    /// </summary>
    private readonly Dictionary<AgeLimit, ToggleButton> _ages = new();

    private readonly TextBox _where = new() { Classes = { "masks" }, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Assigned in the constructor because its initial text comes from the incoming query.
    /// </summary>
    private readonly TextBox _keys;
    private readonly WrapPanel _badges = new() { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
    /// <summary>
    /// Draws the border and background for both the badges and the query box; its border brush
    /// follows the focus of `_keys`.
    /// </summary>
    private readonly Border _field;
    /// <summary>
    /// Shows either the parsed reading of the query or the first expression error; `CheckKeys`
    /// fills it.
    /// </summary>
    private readonly TextBlock _keysHint = Hint();
    private readonly Border _palettePanel;
    private readonly ToggleButton _paletteToggle;
    private readonly Button _find = new() { Content = "НАЙТИ", Classes = { "run" }, MinWidth = 140, MinHeight = 30 };
    private readonly Button _stop = new() { Content = "СТОП", Classes = { "warn" }, MinWidth = 100, MinHeight = 30, IsEnabled = false };
    private readonly TextBlock _status = new() { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Rows in the order the search reported them; sorting by a column header works on `_view`, so
    /// `FeedPanel` still hands files over in this order.
    /// </summary>
    private readonly ObservableCollection<FoundRow> _rows = new();
    private readonly DataGridCollectionView _view;
    private readonly DataGrid _grid;
    private readonly Button _toPanel = new() { Content = "В ПАНЕЛЬ", MinWidth = 140, MinHeight = 30 };
    private readonly Button _goTo = new() { Content = "ПЕРЕЙТИ К ФАЙЛУ", MinWidth = 160, MinHeight = 30 };
    private readonly Button _again = new() { Content = "ОЧИСТИТЬ", MinWidth = 120, MinHeight = 30 };
    /// <summary>
    /// Replaced in the constructor; `ShowResults` resizes its rows 0 and 2 to give space either to
    /// the form or to the table.
    /// </summary>
    private Grid _layout = new();
    private Control? _table;
    /// <summary>
    /// Static, so it is shared by every window in the process: the last searched root becomes the
    /// default "Where" when a window opens with an empty folder.
    /// </summary>
    private static string _lastRoot = "";

    /// <summary>
    /// Non-null exactly while a search runs. The instance also serves as that run's identity: every
    /// posted callback compares it with `ReferenceEquals` and ignores itself if a newer run or
    /// `null` has replaced it.
    /// </summary>
    private CancellationTokenSource? _run;
    private bool _whereTyped;            // в «Где» пользователь набрал папку своими руками — её трогать нельзя
    /// <summary>
    /// Set only inside `SetWhere`, so its own text change does not mark the field as typed by hand.
    /// </summary>
    private bool _settingWhere;
    private bool _doneShown;             // итог уже показан прогрессом — короткое «готово» его не затирает
    private string _searchedRoot = "";   // где искали — чтобы передать панели вместе с найденным
    /// <summary>
    /// Query of the last started search; `null` before the first search and after `NewSearch`,
    /// which keeps "to panel" disabled.
    /// </summary>
    private SearchQuery? _searched;

    /// <summary>Папка активной панели — для кнопки «взять текущую».</summary>
    public Func<string>? PanelFolder;
    /// <summary>Найденное — в активную панель, плоским списком.</summary>
    public event Action<string, SearchQuery?, IReadOnlyList<Found>>? Feed;
    /// <summary>Перейти к файлу: в активную панель и встать на него.</summary>
    public event Action<string>? GoTo;

    /// <summary>
    /// Reports whether a search is in flight, using the same `_run` test as the buttons and the
    /// Escape key.
    /// </summary>
    public bool Running => _run is not null;

    /// <summary>
    /// `folder` prefills "Where", or the last root if it is empty; `q` prefills the query text, the
    /// checked groups and the age pill.
    /// </summary>
    public SearchWindow(Settings settings, WindowIcon? icon, string folder, MaskLibrary library, RowPalette palette, SearchQuery q)
    {
        _settings = settings;
        _library = library;
        _palette = palette;
        // Flattens every family's groups into id-to-masks for token building and tooltips; a group
        // id repeated across families would make `ToDictionary` throw here.
        _groupMasks = library.Families.SelectMany(f => f.Groups).ToDictionary(g => g.Id, g => g.Masks);
        _searchedRoot = "";

        Title = "PrivaVo — " + Lang.T("Поиск");
        if (icon is not null) Icon = icon;
        MinWidth = 720; MinHeight = 480;
        ShowInTaskbar = true;  // окно самостоятельное: свернул — работаешь в любом порядке
        this[!BackgroundProperty] = new DynamicResourceExtension("AppBg");
        this[!ForegroundProperty] = new DynamicResourceExtension("TextMain");
        this[!FontFamilyProperty] = new DynamicResourceExtension("FontUi");
        FontSize = 13;
        PlaceWindow();

        // An empty `folder` falls back to the root of the previous search in this process, which
        // is itself empty until the first search.
        _where.Text = folder.Length > 0 ? folder : _lastRoot;
        // Enter in "Where" starts a search the same way as the button.
        _where.KeyDown += (_, e) => { if (e.Key == Key.Enter) { StartSearch(); e.Handled = true; } };

        // Поле «Где» держит фон InputBg и в фокусе, и под указателем.
        foreach (var key in new[] { "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
            _where[!BackgroundProperty] = new DynamicResourceExtension("InputBg");
        // Resolved once, with the theme variant in effect at construction; `Transparent` if the
        // resource is not found.
        _where.Resources["TextControlBackgroundFocused"] = this.FindResource(ActualThemeVariant, "InputBg") ?? Brushes.Transparent;
        _where.Resources["TextControlBackgroundPointerOver"] = this.FindResource(ActualThemeVariant, "InputBg") ?? Brushes.Transparent;
        // «Папка панели» — в одну линию с «ГДЕ»: пока папку не набрали руками, она следует за активной панелью
        var take = new Button { Content = "ПАПКА ПАНЕЛИ", Classes = { "small" }, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(take, "Искать в папке, где сейчас стоит активная панель.");
        // A null or empty panel folder is ignored; otherwise the field takes it and `_whereTyped`
        // is cleared so the field follows the panel again.
        take.Click += (_, _) => { var f = PanelFolder?.Invoke(); if (!string.IsNullOrEmpty(f)) { SetWhere(f); _whereTyped = false; } };
        // Any edit not made through `SetWhere` pins the field: activation and `Retarget` stop
        // overwriting it.
        _where.TextChanged += (_, _) => { if (!_settingWhere) _whereTyped = true; };
        // Each time the window is activated, "Where" is refreshed from the active panel unless the
        // user pinned it or a search is running.
        Activated += (_, _) => { if (!_whereTyped && _run is null) { var f = PanelFolder?.Invoke(); if (!string.IsNullOrEmpty(f)) SetWhere(f); } };

        var whereRow = new DockPanel();
        DockPanel.SetDock(take, Dock.Right);
        whereRow.Children.Add(take);
        whereRow.Children.Add(_where);
        // Бейджи запроса и сам запрос — одно поле: бейджи слева, запрос занимает остальное.
        _badges.Margin = new Thickness(6, 5, 0, 5);
        _badges.VerticalAlignment = VerticalAlignment.Center;
        // Starts from the query's own field text, so a reopened search shows what was typed
        // before.
        _keys = new TextBox
        { Text = q.FieldText(),
          AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, Classes = { "masks" },
          PlaceholderText = Lang.T("отчёт, .dwg, 2026-*, /^IMG_\\d{4}/") };
        _keys.BorderThickness = new Thickness(0);
        _keys.VerticalAlignment = VerticalAlignment.Center;
        _keys.VerticalContentAlignment = VerticalAlignment.Center;
        _keys.MinHeight = 0;
        _keys.MinWidth = 160;           // набор всегда оставляет запросу читаемую ширину
        // Рамку и фон рисует обёртка-поле: у самого запроса они прозрачны во всех состояниях,
        // а фокус показывает цвет рамки поля.
        foreach (var key in new[] { "TextControlBackgroundFocused", "TextControlBackgroundPointerOver",
                                    "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver" })
            _keys.Resources[key] = Brushes.Transparent;
        _keys.Background = Brushes.Transparent;
        // Focus is shown on the outer field border, because the query box's own border is zero and
        // its state brushes are transparent.
        _keys.GotFocus += (_, _) => _field[!Border.BorderBrushProperty] = new DynamicResourceExtension("FocusBorder");
        _keys.LostFocus += (_, _) => _field[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSoftRim");
        _keys.TextChanged += (_, _) => CheckKeys();
        // Tunnel routing lets `OnKeysKeyDown` see Enter and Backspace before the `TextBox` does
        // its own key handling.
        _keys.AddHandler(KeyDownEvent, OnKeysKeyDown, RoutingStrategies.Tunnel);

        var fieldRow = new DockPanel();
        DockPanel.SetDock(_badges, Dock.Left);
        fieldRow.Children.Add(_badges);
        fieldRow.Children.Add(_keys);
        _field = new Border { MinHeight = 34, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                              HorizontalAlignment = HorizontalAlignment.Stretch, Child = fieldRow };
        _field[!Border.BackgroundProperty] = new DynamicResourceExtension("InputBg");
        _field[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSoftRim");
        // Badges may take 62% of the field width but never less than 220: a 500 px field gives
        // 310, while a 300 px field gives 220 rather than 186.
        _field.SizeChanged += (_, e) => _badges.MaxWidth = Math.Max(220, e.NewSize.Width * 0.62);

        // ---- Группы масок по семействам: слева плитка всего семейства, справа плитки его групп
        var groupsBox = new StackPanel { Spacing = 0 };
        // Puts a divider before every family except the first.
        bool first = true;
        foreach (var family in library.Families)
        {
            // May be null; the tiles then keep their style's colours and `ShowBadges` uses the
            // default switch border.
            var color = palette.FamilyColour(family.Id);
            if (!first)
            {
                var divider = new Border { Height = 1, Margin = new Thickness(0, 5) };
                divider[!Border.BackgroundProperty] = new DynamicResourceExtension("BorderSoft");
                groupsBox.Children.Add(divider);
            }
            first = false;

            var group = new Grid { ColumnDefinitions = new ColumnDefinitions("132,*") };
            var chips = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 5, LineSpacing = 5 };
            Grid.SetColumn(chips, 1);

            // Family key, e.g. `FamilyKey` followed by the family id, shared by `_groups`,
            // `_groupLook` and `_familyGroups`.
            var familyId = FamilyKey + family.Id;
            var head = new ToggleButton
            { Content = new TextBlock { Text = family.ShortTitle.ToUpperInvariant(),
                                        TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 116 },
              Classes = { "switch", "pick" }, HorizontalAlignment = HorizontalAlignment.Left, Height = double.NaN, MinHeight = 22, VerticalAlignment = VerticalAlignment.Top,
              Margin = new Thickness(0, 0, 8, 0),
              FontWeight = FontWeight.SemiBold, FontSize = 12, Padding = new Thickness(8, 1) };
            ToolTip.SetTip(head, family.Title + " — " + Lang.T("всё семейство одним бейджем: все его группы разом."));
            if (color is not null) head.Foreground = color;
            if (color is not null) head.BorderBrush = App.Rim(color);
            _groups[familyId] = head;
            _groupLook[familyId] = (family.ShortTitle, color);
            _familyGroups[familyId] = family.Groups.Select(g => g.Id).ToList();
            // The key is removed first and re-added only when checked, so the family badge moves
            // to the end. Checking it also unchecks and removes each member group, because the
            // family badge already stands for all of them.
            head.Click += (_, _) =>
            {
                _order.Remove(familyId);
                if (head.IsChecked == true)
                {
                    foreach (var gid in _familyGroups[familyId])  // семейство заменяет свои отдельные группы
                    {
                        _order.Remove(gid);
                        if (_groups.TryGetValue(gid, out var chip)) chip.IsChecked = false;
                    }
                    _order.Add(familyId);
                }
                ShowBadges();
            };
            group.Children.Add(head);
            group.Children.Add(chips);

            foreach (var g in family.Groups)
            {
                var chip = new ToggleButton
                { Content = g.Title, Classes = { "switch", "pick" }, Height = 22, MinHeight = 0,
                  FontSize = 12, Padding = new Thickness(8, 0) };
                ToolTip.SetTip(chip, string.Join(" ", g.Masks.Take(12)) + (g.Masks.Count > 12 ? " …" : ""));
                if (color is not null) chip.BorderBrush = App.Rim(color);  // край чипа — цвет семейства
                var id = g.Id;
                _groups[id] = chip;
                _groupLook[id] = (g.Title, color);
                // Only plain group ids from `q.Groups` are preselected, in library order rather
                // than in `q`'s order; a family tile always starts unchecked.
                if (q.Groups.Contains(id)) { chip.IsChecked = true; _order.Add(id); }
                // Same remove-then-append pattern as the family tile: a re-checked group goes to
                // the end of the badges.
                chip.Click += (_, _) =>
                {
                    _order.Remove(id);
                    if (chip.IsChecked == true) _order.Add(id);
                    ShowBadges();
                };
                chips.Children.Add(chip);
            }
            groupsBox.Children.Add(group);
        }
        var clear = new Button { Content = "СНЯТЬ ВСЕ", Classes = { "small" },
                                 HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        // Unchecks every family tile and group chip and empties `_order`; the age and the typed
        // text stay.
        clear.Click += (_, _) =>
        {
            foreach (var b in _groups.Values) b.IsChecked = false;
            _order.Clear();
            ShowBadges();
        };
        groupsBox.Children.Add(clear);
        _palettePanel = new Border { Child = groupsBox, Margin = new Thickness(0, 8, 0, 0) };
        _palettePanel.IsVisible = true;

        // Starts checked to match the palette being visible; `ShowResults` keeps the two in step
        // afterwards.
        _paletteToggle = new ToggleButton { Content = "ГРУППЫ MASKS ▾", Classes = { "switch" }, HorizontalAlignment = HorizontalAlignment.Left, IsChecked = true };
        ToolTip.SetTip(_paletteToggle,
            "Показать или свернуть группы MASKS: нажатая группа или семейство встаёт бейджем в поле поиска. " +
            "Поиск начался — группы сворачиваются, и таблица берёт всю высоту.");
        // Collapsing only takes effect once there is a past or running search to show. Otherwise
        // this calls `ShowResults(false)`, which checks the toggle again, so the palette stays
        // open.
        _paletteToggle.Click += (_, _) => ShowResults(_paletteToggle.IsChecked != true && (_searched is not null || _run is not null));

        // Давность изменения: нажата ровно одна плитка из четырёх.
        foreach (var (age, caption) in new[] { (AgeLimit.None, "ЛЮБОЕ"), (AgeLimit.Hour, "ЗА ЧАС"), (AgeLimit.Day, "ЗА СУТКИ"), (AgeLimit.Week, "ЗА НЕДЕЛЮ") })
        {
            // The pill matching `q.Age` starts checked.
            var pill = new ToggleButton { Content = Lang.T(caption), Classes = { "switch", "pick" }, IsChecked = q.Age == age };
            // Rechecks only the clicked pill, so clicking an already checked pill, which a toggle
            // would uncheck, leaves it checked.
            pill.Click += (_, _) => { foreach (var (a, b) in _ages) b.IsChecked = a == age; };
            _ages[age] = pill;
        }
        var agesRow = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        foreach (var a in _ages.Values) agesRow.Children.Add(a);

        var form = new StackPanel { Spacing = 2 };
        form.Children.Add(Row("ГДЕ", whereRow, Hint("и все подпапки")));
        form.Children.Add(Row("ИСКАТЬ", _field, _keysHint));
        var typesBox = new StackPanel();
        typesBox.Children.Add(_paletteToggle);
        typesBox.Children.Add(_palettePanel);
        form.Children.Add(Row("ТИПЫ", typesBox, null));
        form.Children.Add(Row("ИЗМЕНЕНЫ", agesRow,
            Hint("Как цвета строк: час — шестьдесят минут, сутки — сегодня и вчера, неделя — семь календарных дней.")));

        _find.Click += (_, _) => StartSearch();
        _stop.Click += (_, _) => _run?.Cancel();
        ToolTip.SetTip(_find, "Искать (Enter в поле или в строке «Где»).");
        ToolTip.SetTip(_stop, "Остановить поиск (Esc): найденное остаётся в таблице.");

        var statusLine = new DockPanel { Margin = new Thickness(0, 10, 0, 8) };
        _status.Margin = new Thickness(2, 0, 0, 0);
        statusLine.Children.Add(_status);

        // Grid sorting runs on this view, and the rows added by search batches appear through it.
        _view = new DataGridCollectionView(_rows);
        _grid = new DataGrid
        { Classes = { "panel" }, ItemsSource = _view, IsReadOnly = true, CanUserSortColumns = true,
          CanUserResizeColumns = true, SelectionMode = DataGridSelectionMode.Extended,
          GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HeadersVisibility = DataGridHeadersVisibility.Column };
        _grid[!DataGrid.HorizontalGridLinesBrushProperty] = new DynamicResourceExtension("GridInk");
        // Marks every second row so styles can stripe them; `Index` counts from zero.
        _grid.LoadingRow += (_, e) => e.Row.Classes.Set("odd", e.Row.Index % 2 == 1);
        // A template column so the file text can bind its colour to each row's `Ink` as well as
        // its `Rel` text.
        _grid.Columns.Add(new DataGridTemplateColumn
        { Header = Lang.T("ФАЙЛ"), SortMemberPath = "Rel", Width = new DataGridLength(1, DataGridLengthUnitType.Star),
          CellTemplate = new FuncDataTemplate<FoundRow>((row, _) =>
          {
              var tb = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
              tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Rel"));
              tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("Ink"));
              return tb;
          }) });
        // Size and date columns show formatted text but sort by the underlying `Size` and
        // `Modified` values.
        _grid.Columns.Add(new DataGridTextColumn { Header = Lang.T("РАЗМЕР"), Binding = new Avalonia.Data.Binding("SizeText"), SortMemberPath = "Size", Width = new DataGridLength(110) });
        _grid.Columns.Add(new DataGridTextColumn { Header = Lang.T("ИЗМЕНЁН"), Binding = new Avalonia.Data.Binding("DateText"), SortMemberPath = "Modified", Width = new DataGridLength(150) });
        // Double-click and Enter in the table both go to the selected file.
        _grid.DoubleTapped += (_, _) => GoToSelected();
        _grid.KeyDown += (_, e) => { if (e.Key == Key.Enter) { GoToSelected(); e.Handled = true; } };
        // Кнопка «ПЕРЕЙТИ К ФАЙЛУ» следует за выбором в таблице.
        _grid.SelectionChanged += (_, _) => UpdateButtons();

        _table = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = _grid };
        _table[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSoft");

        _toPanel.Click += (_, _) => FeedPanel();
        _goTo.Click += (_, _) => GoToSelected();
        _again.Click += (_, _) => NewSearch();
        var close = new Button { Content = "ЗАКРЫТЬ", Classes = { "danger" }, MinWidth = 118, MinHeight = 30 };
        close.Click += (_, _) => Close();
        ToolTip.SetTip(_toPanel, "Показать найденное в активной панели плоским списком: оттуда F5 / F6 / Alt+F5 в соседнюю панель, F8 — удалить. Esc в панели — назад в папку.");
        ToolTip.SetTip(_goTo, "Открыть папку файла в активной панели и встать на него (двойной щелчок или Enter в таблице).");
        ToolTip.SetTip(_again, "Очистить таблицу, поле и группы, оставив папку, — и составить запрос заново. Искать — НАЙТИ.");

        var actions = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        left.Children.Add(_again);
        left.Children.Add(close);
        left.Children.Add(new Border { Width = 16 });
        left.Children.Add(_toPanel);
        left.Children.Add(_goTo);
        DockPanel.SetDock(left, Dock.Left);
        actions.Children.Add(left);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(_find);
        buttons.Children.Add(_stop);
        DockPanel.SetDock(buttons, Dock.Right);
        actions.Children.Add(buttons);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        var heading = new TextBlock { Text = "Поиск", FontSize = 15, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        var formScroller = new ScrollViewer
        {
            Content = new StackPanel { Margin = new Thickness(0, 0, 14, 0), Children = { heading, form } },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        // Rows are form, status, table and actions. `ShowResults` makes either row 0 or row 2 the
        // star row, so the form or the table takes the spare height.
        _layout = new Grid { Margin = new Thickness(22, 16), RowDefinitions = new RowDefinitions("*,Auto,Auto,Auto") };
        _table.MinHeight = 140;
        _layout.Children.Add(formScroller);
        Grid.SetRow(statusLine, 1); _layout.Children.Add(statusLine);
        Grid.SetRow(_table, 2); _layout.Children.Add(_table);
        Grid.SetRow(actions, 3); _layout.Children.Add(actions);
        var frame = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(10), Child = _layout };
        frame[!Border.BackgroundProperty] = new DynamicResourceExtension("PanelBg");
        frame[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSoft");
        Content = frame;

        // Escape stops a running search first; only when nothing runs does it close the window.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            if (_run is not null) _run.Cancel(); else Close();
            e.Handled = true;
        };
        // Closing cancels any run so the worker stops, then saves bounds only in the normal state,
        // so a maximised or minimised size is never stored.
        Closing += (_, _) =>
        {
            _run?.Cancel();
            if (WindowState == WindowState.Normal)
                _settings.SearchBounds = new[] { Position.X, Position.Y, Width, Height };
            _settings.Save();
        };
        Opened += (_, _) =>
        {
            // Runs after the tree is built so every control created above is reached.
            Lang.Walk(this);
            _keys.Focus();                  // в конец набранного: допишешь ещё маску — без щелчка мимо
            // Caret at the end of the prefilled text.
            _keys.CaretIndex = _keys.Text?.Length ?? 0;
            Hairlines();
        };
        // Border widths depend on render scaling, so they are recomputed when the window moves to
        // a screen with other scaling.
        ScalingChanged += (_, _) => Hairlines();

        // Initial state: badges for preselected groups, palette shown, buttons set, prompt text.
        ShowBadges();
        ShowResults(false);
        UpdateButtons();
        _status.Text = Lang.T("Задайте, что искать, и нажмите НАЙТИ.");
    }

    /// <summary>Прошлые положение и размер окна, если они не меньше минимума; иначе — по центру экрана.</summary>
    private void PlaceWindow()
    {
        // `MinWidth` and `MinHeight` are set before this call, so saved bounds smaller than the
        // minimum are rejected.
        var b = _settings.SearchBounds;
        // Accepts exactly four values (x, y, width, height); anything else falls back to the
        // centred default.
        if (b is { Length: 4 } && b[2] >= MinWidth && b[3] >= MinHeight)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint((int)b[0], (int)b[1]);
            Width = b[2];
            Height = b[3];
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 1226;
            Height = 762;
        }
    }

    /// <summary>
    /// Caption-styled wrapping hint; the empty default is used for `_keysHint`, which `CheckKeys`
    /// fills later.
    /// </summary>
    private static TextBlock Hint(string text = "")
    {
        var t = new TextBlock { Text = text };
        t.Classes.Add("caption");
        t.TextWrapping = TextWrapping.Wrap;
        t.VerticalAlignment = VerticalAlignment.Top;
        t.LineHeight = 18;
        return t;
    }

    /// <summary>
    /// Two-column form row: an 88 px caption column and the content; an optional hint goes in a
    /// second row under the content.
    /// </summary>
    private static Grid Row(string caption, Control content, TextBlock? hint)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("88,*"), RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(0, 4) };
        var label = new TextBlock { Text = caption };
        label.Classes.Add("caption");
        label.VerticalAlignment = VerticalAlignment.Top;
        label.Margin = new Thickness(0, 9, 0, 0);   // тот же первый ряд, что у бейджей/поля: подпись на уровне поля
        row.Children.Add(label);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        if (hint is not null)
        {
            hint.Margin = new Thickness(2, 6, 0, 2);
            Grid.SetColumn(hint, 1);
            Grid.SetRow(hint, 1);
            row.Children.Add(hint);
        }
        return row;
    }

    private void Hairlines()
    {
        // One device pixel regardless of scaling: at 1.5 the width is 0.667, while scalings below
        // 1 are clamped so the width stays 1.
        var thin = new Thickness(1.0 / Math.Max(1, RenderScaling));
        // Only toggles with the "pick" class get the thin border: group chips, family tiles and
        // age pills.
        foreach (var b in this.GetLogicalDescendants().OfType<ToggleButton>().Where(b => b.Classes.Contains("pick")))
            b.BorderThickness = thin;
    }

    /// <summary>Смена папки активной панели под открытым окном: пока поиск не идёт, «Где» следует за ней.</summary>
    public void Retarget(string folder)
    {
        // Ignored while a search runs or for an empty folder; otherwise the panel folder replaces
        // "Where" and the field counts as not typed.
        if (_run is null && folder.Length > 0) { SetWhere(folder); _whereTyped = false; }
    }

    private void SetWhere(string folder)
    {
        // The `finally` resets the flag even if setting the text throws, so later user edits still
        // pin the field.
        _settingWhere = true;
        try { _where.Text = folder; _where.CaretIndex = folder.Length; }
        finally { _settingWhere = false; }
    }

    /// <summary>
    /// Builds the query from the current controls: trimmed text, expanded groups and the checked
    /// age.
    /// </summary>
    private SearchQuery Query() => new()
    {
        Name = (_keys.Text ?? "").Trim(),
        // Группа семейства — все его группы, в том порядке, в каком они лежат в семействе
        Groups = _order.SelectMany(id => _familyGroups.TryGetValue(id, out var all) ? all : new List<string> { id })
                       .Distinct().ToList(),
        Age = _ages.FirstOrDefault(a => a.Value.IsChecked == true).Key,
    };

    /// <summary>Бейджи выбранных групп и семейств в поле запроса; семейство — прописными и полужирным.</summary>
    private void ShowBadges()
    {
        // Rebuilt from scratch on every call, so the badges always mirror `_order` in order.
        _badges.Children.Clear();
        foreach (var id in _order)
        {
            // Both group ids and family keys resolve here, because both were registered in
            // `_groupLook`.
            var (tag, ink) = _groupLook[id];
            var family = id.StartsWith(FamilyKey);
            var close = new TextBlock
            { Text = "×", FontSize = 13, Margin = new Thickness(7, 0, 0, 1), VerticalAlignment = VerticalAlignment.Center,
              Cursor = new Cursor(StandardCursorType.Hand),
              [ToolTip.TipProperty] = Lang.T("Убрать группу из поиска") };
            // The cross unchecks the tile, drops the id and redraws. It returns focus to the query
            // box and marks the press handled so the badge does nothing else with it.
            close.PointerPressed += (_, e) =>
            {
                _groups[id].IsChecked = false;
                _order.Remove(id);
                ShowBadges();
                _keys.Focus();
                e.Handled = true;
            };
            var text = new TextBlock { Text = family ? tag.ToUpperInvariant() : tag, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            if (family) text.FontWeight = FontWeight.SemiBold;
            var pill = new Border
            { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
              Padding = new Thickness(8, 0, 6, 0), Height = 22,
              Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { text, close } } };
            pill[!Border.BackgroundProperty] = new DynamicResourceExtension("SwitchBg");
            if (ink is not null) { pill.BorderBrush = App.Rim(ink); text.Foreground = ink; close.Foreground = ink; }
            else pill[!Border.BorderBrushProperty] = new DynamicResourceExtension("SwitchBorderRim");
            _badges.Children.Add(pill);
        }
        // Hidden when empty, so the query box takes the whole field width.
        _badges.IsVisible = _order.Count > 0;
        // Семейство, набранное целиком, подавляет каждую свою группу — её плитка гаснет до снятия (см. Query)
        foreach (var (familyId, groups) in _familyGroups)
        {
            // While a family key is in `_order`, each member chip is disabled and its tooltip says
            // so; when the key is removed, the mask tooltip (first 12 masks) comes back.
            var covered = _order.Contains(familyId);
            foreach (var id in groups)
                if (_groups.TryGetValue(id, out var chip))
                {
                    chip.IsEnabled = !covered;
                    ToolTip.SetTip(chip, covered
                        ? Lang.T("Уже входит в семейство, нажатое слева.")
                        : string.Join(" ", _groupMasks.TryGetValue(id, out var m) ? m.Take(12) : Enumerable.Empty<string>()));
                }
        }
        // Badges count as types in the hint, so the hint is refreshed after every badge change.
        CheckKeys();
    }

    /// <summary>Текст запроса вслух: типы, имя и выражения — одни и те же, что уйдут в поиск.</summary>
    private void CheckKeys()
    {
        // Parses the text the same way `Query` and the search will, split into types, names and
        // regexes.
        var keys = SearchQuery.Keys(_keys.Text);
        // Finds the first regex that fails to compile; when none fails, the default tuple has a
        // null `Error` and the summary branch runs.
        var broken = keys.Regexes.Select(r => (Expr: r, Error: SearchTokens.RegexError(r))).FirstOrDefault(x => x.Error is not null);
        if (broken.Error is not null)
        {
            _keysHint.Text = Lang.T("Выражение не читается: ") + "/" + broken.Expr + "/ — " + broken.Error;
            // Error text is coloured with the theme's `BurnInk`; the summary branch clears it
            // again with `ClearValue`.
            _keysHint.Foreground = this.FindResource(ActualThemeVariant, "BurnInk") as IBrush;
            UpdateButtons();
            return;
        }
        var parts = new List<string>();
        // Badge labels come first, in click order, followed by the types typed in the field.
        var types = _order.Select(id => _groupLook[id].Tag).Concat(keys.Types).ToList();
        if (types.Count > 0) parts.Add(Lang.T("типы: ") + string.Join(Lang.T(" или "), types));
        if (keys.Names.Count > 0) parts.Add(Lang.T("имя: ") + string.Join(Lang.T(" или "), keys.Names));
        if (keys.Regexes.Count > 0) parts.Add(Lang.T("выражения: ") + string.Join(Lang.T(" и "), keys.Regexes.Select(r => "/" + r + "/")));
        _keysHint.Text = (parts.Count > 0 ? string.Join(" · ", parts) + ". " : "")
                       + Lang.T("Через запятую: .dwg — ещё тип, слово или маска — имя, /…/ — регулярное выражение .NET без учёта регистра. Enter — найти.");
        _keysHint.ClearValue(TextBlock.ForegroundProperty);
        UpdateButtons();
    }

    /// <summary>Каждое выражение в запросе должно собираться — иначе искать нельзя.</summary>
    private bool KeysReadable => SearchQuery.Keys(_keys.Text).Regexes.All(r => SearchTokens.RegexError(r) is null);

    /// <summary>Enter в поле запроса — искать; Backspace на пустом поле снимает последний бейдж.</summary>
    private void OnKeysKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter starts the search and stops the `TextBox` from handling the key itself.
        if (e.Key == Key.Enter) { StartSearch(); e.Handled = true; return; }
        // Backspace removes the last badge only when the query text is empty, so it never competes
        // with deleting characters.
        if (e.Key == Key.Back && _keys.Text is null or "" && _order.Count > 0)
        {
            var last = _order[^1];
            // The badge's tile is unchecked too, so the tile and `_order` stay consistent.
            _groups[last].IsChecked = false;
            _order.RemoveAt(_order.Count - 1);
            ShowBadges();
            e.Handled = true;
        }
    }

    private void StartSearch()
    {
        // Does nothing while a run is in flight or while any expression in the query fails to
        // compile.
        if (_run is not null || !KeysReadable) return;
        // Strips spaces, surrounding quotes and a trailing separator, e.g. a pasted `"D:\Work\"`
        // becomes `D:\Work`.
        var root = Path.TrimEndingDirectorySeparator((_where.Text ?? "").Trim().Trim('"'));
        // A bare drive such as `C:` gets a backslash, because without it Windows reads it as that
        // drive's current directory.
        if (root.Length == 2 && root[1] == ':') root += "\\";
        // A missing folder is only reported in the status line; the previous results and state
        // stay untouched.
        if (!Directory.Exists(root))
        {
            _status.Text = Lang.F("папки нет: {0}", root);
            return;
        }
        var q = Query();
        // Group ids are turned into mask tokens here, using the masks gathered from the library.
        var tokens = q.Tokens(_groupMasks);
        _rows.Clear();
        _searchedRoot = root;
        // Collapses the palette so the table gets the spare height.
        ShowResults(true);
        _lastRoot = root;
        _searched = q;
        // The same instance goes into `_run` and into the local `run` captured by every callback,
        // which is how stale callbacks recognise themselves.
        var run = _run = new CancellationTokenSource();
        _doneShown = false;
        // Read once at start, so changing the panel setting mid-run does not affect this search.
        var hidden = Listing.ShowHidden;   // скрытые файлы — как на панели
        _status.Text = Lang.T("ищу…");
        UpdateButtons();
        // Passing the token to `Task.Run` means a cancel before start ends the task as cancelled,
        // which the continuation reports as stopped.
        Task.Run(() => SearchRun.Run(root, tokens, hidden, run.Token,
            batch => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Batches from a superseded run are dropped, so an old search never adds rows to a
                // new one.
                if (!ReferenceEquals(_run, run)) return;
                foreach (var f in batch)
                    _rows.Add(new FoundRow { File = f, Ink = _palette.For(Path.GetFileName(f.Rel), false, f.Modified, false) });
                UpdateButtons();
            }),
            p => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (ReferenceEquals(_run, run)) ShowProgress(p); }),
            500000),
            run.Token).ContinueWith(t => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Only the continuation of the current run clears `_run`, so a late-finishing older
            // task cannot end a newer search.
            if (!ReferenceEquals(_run, run)) return;
            _run = null;
            // A real fault shows its innermost message; a cancellation, whether from Stop, Escape
            // or closing, reports the count found so far.
            if (t.IsFaulted && t.Exception?.GetBaseException() is not OperationCanceledException)
                _status.Text = Lang.F("поиск прерван: {0}", t.Exception!.GetBaseException().Message);
            else if (run.IsCancellationRequested)
                _status.Text = Lang.F("остановлено · найдено {0}", _rows.Count);
            else if (!_doneShown)
                _status.Text = Lang.F("готово · найдено {0}", _rows.Count);
            // Disposed only after `_run` was cleared here, so no other code still uses it.
            run.Dispose();
            UpdateButtons();
        }));
    }

    private void ShowProgress(SearchProgress p)
    {
        // One decimal under ten seconds, whole seconds after, e.g. 3.4 s and then 27 s.
        var secs = p.Elapsed.TotalSeconds < 10 ? p.Elapsed.TotalSeconds.ToString("0.0") : p.Elapsed.TotalSeconds.ToString("0");
        // Sticky: once any report says done, the completion handler keeps the progress text.
        _doneShown |= p.Done;
        // A cut report means the search stopped at its limit, so the text warns that the list is
        // incomplete; otherwise running reports name the current folder instead of the time.
        _status.Text = p.Cut ? Lang.F("предел: найдено {0} — дальше не искал, это не весь ответ · папок {1} · файлов {2} · {3} с", p.Found, p.Folders, p.Files, secs)
                     : p.Done ? Lang.F("готово · найдено {0} · папок {1} · файлов {2} · {3} с", p.Found, p.Folders, p.Files, secs)
                     : Lang.F("ищу · найдено {0} · папок {1} · файлов {2} · {3}", p.Found, p.Folders, p.Files, p.Folder);
    }

    private void UpdateButtons()
    {
        var running = _run is not null;
        // Find needs no run in flight and every expression compiling.
        _find.IsEnabled = !running && KeysReadable;
        _stop.IsEnabled = running;
        // "To panel" needs a finished search with at least one row.
        _toPanel.IsEnabled = !running && _searched is not null && _rows.Count > 0;
        // "Go to file" follows the table selection, not the run state.
        _goTo.IsEnabled = _grid?.SelectedItem is FoundRow;
        _again.IsEnabled = !running;
    }

    private void FeedPanel()
    {
        // Nothing is sent before a first search or while one is running.
        if (_searched is null || _run is not null) return;
        // Sends the searched root, a copy of the query and the files in the order found.
        Feed?.Invoke(_searchedRoot, _searched.Copy(), _rows.Select(r => r.File).ToList());
    }

    private void GoToSelected()
    {
        // Uses only the current `SelectedItem`, so with several rows selected one file is opened.
        if (_grid?.SelectedItem is FoundRow r) GoTo?.Invoke(r.File.FullPath);
    }

    private void NewSearch()
    {
        // Refused during a run; the folder in "Where" is kept, while results, text, groups and age
        // are reset with the age set to any.
        if (_run is not null) return;
        _rows.Clear();
        _searched = null;
        _keys.Text = "";
        foreach (var b in _groups.Values) b.IsChecked = false;
        _order.Clear();
        foreach (var (a, b) in _ages) b.IsChecked = a == AgeLimit.None;
        ShowBadges();
        ShowResults(false);
        _status.Text = Lang.T("Задайте, что искать, и нажмите НАЙТИ.");
        _keys.Focus();
    }

    /// <summary>Результаты — таблица, иначе — группы масок: одна и та же область и никогда обе сразу.</summary>
    private void ShowResults(bool results)
    {
        // The palette and its toggle are always set opposite to the table, so the two are never
        // shown together.
        _palettePanel.IsVisible = !results;
        _paletteToggle.IsChecked = !results;
        if (_table is not null) _table.IsVisible = results;
        // Row 0 (form) and row 2 (table) swap between star and auto sizing, so the visible one
        // takes the spare height.
        _layout.RowDefinitions[0].Height = results ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        _layout.RowDefinitions[2].Height = results ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
    }
}
