/*
 * Archive browsing for a file panel: it opens an archive file in the background, asks for a
 * password through the AskPassword callback when needed, and keeps retrying until the open
 * succeeds or the user cancels. The resulting index is stored on the active tab, and that tab's
 * rows and breadcrumbs are then built from the index rather than from the disk. Tab is looked up
 * afresh on every access from _state, so async code captures it first and compares it again after
 * each await. _archiveCts ties things together: each new open or DropArchive cancels the open
 * still running. LeaveArchive must read the archive path before DropArchive clears it.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrivaVo.Core;

namespace PrivaVo.Views;

public partial class FilePanel : UserControl
{
    /// <summary>
    /// Token source of the archive open in progress; a newer EnterArchive or a DropArchive cancels
    /// it, so a stale open returns without installing its index.
    /// </summary>
    CancellationTokenSource _archiveCts;

    // ─── архивный режим ─────────────────────────────────────────────────
    public bool InArchive => Tab.Archive != null;            // панель показывает содержимое архива
    public ArchiveIndex Archive => Tab.Archive;
    public string ArchiveDir => Tab.ArchiveDir;              // текущая папка внутри архива

    // --- живое обновление ---
    FileSystemWatcher _watcher;
    bool _deepStale;
    int _pokePosted;
    volatile bool _deepPending;

    /// <summary>
    /// Receives the archive's file name and whether the last password was rejected; a null or empty
    /// result means the user cancelled.
    /// </summary>
    public Func<string, bool, System.Threading.Tasks.Task<string>> AskPassword { get; set; }

    /// <summary>Имя в текущей папке архива → путь записи в индексе.</summary>
    string Inside(string name) =>
        Tab.ArchiveDir.Length > 0 ? Tab.ArchiveDir + "\\" + name : name;

    /// <summary>Записи архива для отмеченных строк; вне архива — пусто.</summary>
    public IReadOnlyList<ArchiveEntry> ArchiveSelection()
    {
        var ai = Tab.Archive;
        if (ai == null)
            return Array.Empty<ArchiveEntry>();
        // Rows with no matching entry in the index are skipped, so the result can be shorter than
        // the selection.
        return Selection().Select(r => ai.Find(Inside(r.Name))).Where(e => e != null).ToList();
    }

    public static bool Busy;

    /// <summary>
    /// Loops until one outcome: cancelled, failed, password refused, or the index installed on the
    /// tab captured at the start.
    /// </summary>
    async void EnterArchive(string file)
    {
        if (Archiver.SevenZip == null)
        {
            PlainStatus("PeaZip не найден: архив не открыть — SETTINGS · АРХИВАТОР");
            return;
        }
        var tab = Tab;
        var name = Path.GetFileName(file);
        _archiveCts?.Cancel();
        // The local copy is what the checks below use, so a later open replacing the field does
        // not change this call's view of cancellation.
        var cts = _archiveCts = new CancellationTokenSource();
        // архив под паролем — спрашиваем в панели, потом повторяем попытку
        var password = "";
        var wrong = false;
        while (true)
        {
            PlainStatus(Lang.F("читаю архив: {0}…", name));
            ArchiveIndex fresh;
            try
            {
                // открытие в фоне: UI не замерзает и отмена срабатывает сразу
                fresh = await Task.Run(() => Archiver.Open(file, password, cts.Token), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ArchivePasswordException)
            {
                if (cts.IsCancellationRequested || Tab != tab)
                    return;
                // On the first prompt wrong is false; after a password has been tried it is true,
                // so the dialog can say the previous one failed.
                var secret = AskPassword != null ? await AskPassword.Invoke(name, wrong) : null;
                if (string.IsNullOrEmpty(secret))
                {
                    UpdateStatus();
                    PlainStatus(Lang.F("архив не открыт — нужен пароль: {0}", name));
                    return;
                }
                password = secret;
                wrong = true;
                continue;
            }
            catch (Exception e)
            {
                if (!cts.IsCancellationRequested)
                    PlainStatus(Lang.F("архив не открывается: {0}", e.Message));
                return;
            }
            // An index opened for a tab the user left, or for a tab that already got an archive
            // from a parallel open, is closed here rather than left open.
            if (cts.IsCancellationRequested || Tab != tab || tab.Archive != null)
            {
                Archiver.Close(fresh); // ушли / открыли другой / гонка двух открываний
                return;
            }
            tab.Archive = fresh;
            tab.ArchiveDir = "";
            // Marks belonged to the disk listing and are cleared before the archive's rows appear.
            tab.Marked.Clear();
            if (_quick.Length > 0)
            {
                _quick = "";
                QuickBox.Text = "";
                QuickBox.IsVisible = false;
            }
            Reload(preserveMode: true, selectName: "");
            FilterChanged?.Invoke();
            FocusList();
            return;
        }
    }

    void DropArchive(TabState tab)
    {
        _archiveCts?.Cancel();
        if (tab.Archive == null)
            return;
        Archiver.Close(tab.Archive);
        tab.Archive = null;
        tab.ArchiveDir = "";
        tab.Marked.Clear();
    }

    void LeaveArchive()
    {
        var ai = Tab.Archive;
        if (ai == null)
            return;
        // In flat mode rows are named by their path relative to the tab root, so the row to
        // reselect is that relative path. This is computed before DropArchive nulls Tab.Archive.
        var back = Tab.Flat ? Path.GetRelativePath(Tab.Path, ai.File) : Path.GetFileName(ai.File);
        DropArchive(Tab);
        Reload(preserveMode: true, selectName: back);
        FilterChanged?.Invoke();
    }

    /// <summary>Enter по строке ".." внутри архива: на папку выше, из корня — наружу.</summary>
    void ArchiveUp()
    {
        var dir = Tab.ArchiveDir;
        if (dir.Length == 0)
        {
            LeaveArchive();
            return;
        }
        // Example: dir "a\b" gives i = 1, so it goes to "a" and selects "b". Dir "a" gives i = -1,
        // so it goes to "" and Substring(0) selects "a".
        int i = dir.LastIndexOf('\\');
        GoArchiveDir(i < 0 ? "" : dir.Substring(0, i), dir.Substring(i + 1));
    }

    void GoArchiveDir(string dir, string select = null)
    {
        // An unknown folder is ignored, leaving the current listing as it is.
        if (Tab.Archive == null || !Tab.Archive.HasDir(dir))
            return;
        Tab.ArchiveDir = dir;
        Tab.Marked.Clear();
        if (_quick.Length > 0)
        {
            // новая папка — старый фильтр тут ни к чему
            _quick = "";
            QuickBox.Text = "";
            QuickBox.IsVisible = false;
        }
        Reload(preserveMode: true, selectName: select ?? "");
    }

    /// <summary>
    /// Requires Tab.Archive to be set. FullPath joins the archive file with the entry's relative
    /// path, so rows from different archives never collide.
    /// </summary>
    List<FileRow> ArchiveRows()
    {
        var idx = Tab.Archive;
        var rows = new List<FileRow>();
        foreach (var c in idx.Children(Tab.ArchiveDir))
        {
            // FullPath = «файл архива\путь в архиве»
            var full = idx.File + "\\" + c.Rel;
            if (c.IsDir)
                _dirSizes[full] = idx.SizeOf(c);
            rows.Add(new FileRow
            {
                Name = c.Name,
                FullPath = full,
                IsDir = c.IsDir,
                Size = c.IsDir ? -1L : c.Size,
                Modified = c.Modified,
                Display = c.Name,
                Colour = _palette.For(c.Name, c.IsDir, c.Modified, false),
            });
        }
        return rows;
    }

    void ArchiveCrumbs()
    {
        var ai = Tab.Archive;
        if (ai == null)
            return;
        foreach (var b in Crumbs.Children.OfType<Button>())
            b.Classes.Remove("last");
        // Example: ArchiveDir "a\b" yields crumbs for the archive name (target ""), "a" (target
        // "a") and "b" (target "a\b"), with only the last flagged.
        var parts = Tab.ArchiveDir.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        Crumb(Path.GetFileName(ai.File), "", parts.Length == 0);
        for (int i = 0; i < parts.Length; i++)
            Crumb(parts[i], string.Join('\\', parts.Take(i + 1)), i == parts.Length - 1);
        ToolTip.SetTip(Crumbs, ai.File + (Tab.ArchiveDir.Length > 0 ? " › " + Tab.ArchiveDir : ""));
    }

    /// <summary>Пароль архива: уже известен или не нужен — true, иначе спрашиваем панелью.
    /// Отмена диалога — false.</summary>
    public async Task<bool> ArchivePassword(IEnumerable<ArchiveEntry> items)
    {
        var ai = Tab.Archive;
        if (ai == null)
            return false;
        // A cached password, or entries that need none, return true without showing the dialog.
        if (ai.Password.Length > 0 || !ai.NeedsPassword(items))
            return true;
        var secret = AskPassword != null ? await AskPassword.Invoke(Path.GetFileName(ai.File), false) : null;
        if (string.IsNullOrEmpty(secret))
            return false;
        ai.Password = secret; // кешируем: следующее действие диалог не вызовет
        return true;
    }

    /// <summary>Enter на файле в архиве: распаковать его во временную папку и открыть.</summary>
    async void OpenFromArchive(FileRow row)
    {
        var ai = Tab.Archive;
        var entry = ai?.Find(Inside(row.Name));
        if (entry == null || entry.IsDir)
            return;
        // A refused or cancelled password stops here, before any extraction starts.
        if (!await ArchivePassword(new[] { entry }))
        {
            PlainStatus(Lang.F("архив не открыт — нужен пароль: {0}", row.Name));
            return;
        }
        PlainStatus(Lang.F("открываю из архива: {0}…", row.Name));
        try
        {
            // It runs on a worker thread with no cancellation, so leaving the archive does not
            // stop an extraction already started.
            var path = await Task.Run(() => Archiver.ExtractOne(ai, entry, CancellationToken.None));
            UpdateStatus();
            Launch.Open(path);
        }
        catch (Exception e)
        {
            PlainStatus(Lang.F("не открывается: {0}", e.Message));
        }
    }

    // ─── события для MainWindow ─────────────────────────────────────────
    public event Action<FilePanel> Activated;

    public static double TabMaxWidth;

    public static bool TabScroll;
    public static bool TabMenu;
    bool _glass;
    string _selectWanted;

    // режим «ВСЕ ФАЙЛЫ»
    List<FileRow> _flat;
    bool _flatCut;
    CancellationTokenSource _flatCts;

    // идёт переход по маршруту
    bool _travelling;

    // индекс фильтра
    FilterIndex _index;
    CancellationTokenSource _indexCts;

    // выделить после перечитывания
    string _pendingSelect;

    HashSet<string> _lassoBefore;
    bool _lassoUnmarks;
    PointerPressedEventArgs _dragPress;
    Point _dragAt;
    FileRow _dragRow;
    /// <summary>
    /// Static, so every panel instance sees the same value.
    /// </summary>
    static FilePanel _dragSource;
    Point _dragStart;
    bool _dragging;

    /// <summary>
    /// Binds Windows DeleteFileW with Unicode paths. SetLastError keeps the Win32 error code
    /// available after a failed call.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "DeleteFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFileW(string name);

    public event Action Changed;

    public event Action MarksChanged;

    public event Action<Snapshot> PairRequested;

    public event Action<FilePanel, PanelImport> ImportRequested;

    public event Action RestoreStarting;

    public event Action<Control> SaveBothRequested;

    public event Action<FilePanel, Control> NewFileRequested;

    /// <summary>
    /// Evaluated on every access, so its result follows ActiveTab; code that awaits keeps its own
    /// reference to compare against.
    /// </summary>
    public TabState Tab => _state.Tabs[_state.ActiveTab];
    public string CurrentPath => Tab.Path;
}

/// <summary>Как встают вкладки из файла: добавить или заменить, в обе панели или в эту.</summary>
public enum PanelImport { AddBoth, ReplaceBoth, AddThis, ReplaceThis }
