using System.Collections.ObjectModel;
using PrivaVo.Core;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace PrivaVo.Views;

/// <summary>
/// The difference report: the aligned tree of the left and right folders.
/// </summary>
public sealed partial class DiffView : UserControl
{
    /// <summary>
    /// Filter is the chip that is switched on; All shows problems, not every row, and Matched is
    /// the fallback arm of Fits.
    /// </summary>
    private enum Filter { All, OnlyLeft, OnlyRight, Changed, Failed, Matched }

    private readonly PathBadge _leftPath;
    private readonly PathBadge _rightPath;
    private readonly TextBlock _scopeNote;
    private readonly TextBlock _status;
    private readonly WrapPanel _chips;
    private readonly DataGrid _grid;
    private readonly Button _check;
    private readonly Button _mark;
    private readonly Button _again;
    private readonly Button _stop;
    private readonly Dictionary<Filter, ToggleButton> _filterButtons = [];

    /// <summary>
    /// Replaced wholesale by Run, and patched in place by Merge on updates so that rows, selection
    /// and columns survive.
    /// </summary>
    private ObservableCollection<DiffRow> _all;
    private DataGridCollectionView _view;
    private Filter _filter = Filter.All;

    /// <summary>
    /// The current comparison's stop. A new comparison swaps this to a fresh
    /// source, so a finishing one can tell whether it is still the current one.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The selection the current rows were compared with. Kept so the
    /// comparison can be redone on the same pair of folders.
    /// </summary>
    private IReadOnlyCollection<string>? _scope;

    /// <summary>
    /// Set from each finished comparison or update; no shown code reads it back.
    /// </summary>
    private int _filesSeen;
    private bool _comparing;

    /// <summary>
    /// Live only while this screen is open: a change in either folder would
    /// otherwise go unnoticed, and the report is about those two folders now,
    /// not about when it was opened.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Restarted by every burst of folder events; only its tick starts an update, so a burst of
    /// changes costs one rebuild.
    /// </summary>
    private readonly DispatcherTimer _settle;
    /// <summary>
    /// 1 while a bounce to the UI thread is queued; it keeps a burst of pool-thread events from
    /// posting once per event.
    /// </summary>
    private int _pokePosted;
    /// <summary>
    /// _updating means an update pass is running; _updateAgain asks for one more pass once the
    /// current pass or comparison ends.
    /// </summary>
    private bool _updating;
    private bool _updateAgain;
    /// <summary>
    /// Set by Shutdown and never cleared; every path that would start work checks it.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Separate from _cts so that an update never counts as the current comparison and never
    /// toggles the busy buttons.
    /// </summary>
    private CancellationTokenSource? _updateCts;

    /// <summary>What this screen was opened on, so the screen it leaves can be told where to go back to.</summary>
    public string Left { get; private set; }
    /// <summary>
    /// Both are compared by Update with the values it captured, to drop a tree built for a pair
    /// that has since been replaced.
    /// </summary>
    public string Right { get; private set; }

    /// <summary>Show a row in a panel: the side (true for left), and its relative path.</summary>
    public event Action<bool, string>? GoTo;

    /// <summary>The chosen rows, to be recorded as marks in the panels.</summary>
    public event Action<IReadOnlyList<DiffEntry>>? Mark;

    /// <summary>Paths on top, filter chips, the grid, then the status and the buttons.</summary>
    public DiffView()
    {
        Left = Right = "";
        _leftPath = new PathBadge("left");
        _rightPath = new PathBadge("right");
        _scopeNote = new TextBlock { Classes = { "caption" }, IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _chips = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6, Margin = new Thickness(0, 10) };
        _status = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 10, 0, 8) };
        _all = [];
        _view = new DataGridCollectionView(_all) { Filter = OnFilter };
        _grid = new DataGrid
        { Classes = { "panel" }, ItemsSource = _view, IsReadOnly = true, CanUserSortColumns = true,
          CanUserResizeColumns = true, SelectionMode = DataGridSelectionMode.Extended,
          GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HeadersVisibility = DataGridHeadersVisibility.Column };
        _grid[!DataGrid.HorizontalGridLinesBrushProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("GridInk");
        _grid.Columns.Add(new DataGridTextColumn { Binding = new Avalonia.Data.Binding(nameof(DiffRow.Object)), SortMemberPath = nameof(DiffRow.Object),
                                                   Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(SideColumn(true));
        _grid.Columns.Add(SideColumn(false));
        _grid.Columns.Add(KindColumn());
        _grid.DoubleTapped += OnRow;
        _check = new Button { Classes = { "run" }, MinWidth = 150, MinHeight = 30 };
        _mark = new Button { MinWidth = 150, MinHeight = 30 };
        _again = new Button { MinWidth = 150, MinHeight = 30 };
        _stop = new Button { Classes = { "warn" }, MinWidth = 100, MinHeight = 30, IsVisible = false };
        _check.Click += OnCheck;
        _mark.Click += OnMark;
        _again.Click += OnAgain;
        _stop.Click += OnStop;
        _settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _settle.Tick += OnSettled;

        var paths = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        Grid.SetColumn(_rightPath, 2);
        paths.Children.Add(_leftPath);
        paths.Children.Add(_rightPath);
        var table = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = _grid };
        table[!Border.BorderBrushProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BorderSoft");
        var actions = new DockPanel();
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _check, _mark } };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { _stop, _again } };
        DockPanel.SetDock(left, Dock.Left);
        actions.Children.Add(left);
        actions.Children.Add(right);
        var layout = new Grid { Margin = new Thickness(22, 16), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto") };
        Control[] parts = [paths, _scopeNote, _chips, table, _status, actions];
        for (int i = 0; i < parts.Length; i++) { Grid.SetRow(parts[i], i); layout.Children.Add(parts[i]); }
        var frame = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(10), Child = layout };
        frame[!Border.BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelBg");
        frame[!Border.BorderBrushProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BorderSoft");
        Content = frame;
        Relocalize();
    }
}
