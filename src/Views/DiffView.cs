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
}
