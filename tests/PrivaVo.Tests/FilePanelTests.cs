/*
 * Drives a real FilePanel in a headless Avalonia window over a temporary tree, using key presses,
 * mouse clicks and direct calls. Controls are found by name or through the visual tree, and then
 * names, marks, sizes and status text are read back. Show builds each panel from the program's
 * colour themes and mask library and flushes the dispatcher, so listings are ready before the
 * first assertion. Menus and flyouts open in popups, so every MenuItem and TextBox that loads
 * anywhere goes into the shared Shown list. Tests clear Shown before opening a menu.
 * FilterIndexHoldsFoldersWithMatchesAndCoversOnlyItsTree checks FilterIndex without any window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivaVo.Core;
using PrivaVo.Views;
using Xunit;

using static PrivaVo.Tests.Ui;

namespace PrivaVo.Tests;

public class FilePanelTests
{
    /// <summary>
    /// Filled by class handlers for every MenuItem and TextBox in the process, so it grows across
    /// tests until cleared.
    /// </summary>
    static readonly List<Control> Shown = [];

    static FilePanelTests()
    {
        // Menus and flyouts open in popups of their own; their items are caught as they load.
        Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => Shown.Add(item));
        // TextBoxes are caught too, so the tab rename box can be found after its menu item is
        // clicked.
        Control.LoadedEvent.AddClassHandler<TextBox>((box, _) => Shown.Add(box));
    }

    /// <summary>Two folders and three files: alpha 6 B in two files, beta 2 B.</summary>
    static TempDir Tree()
    {
        // Sizes used below: alpha holds 1 + 5 = 6 bytes, beta 2, and at the top readme.txt is 5,
        // z.bin 10 and big.dat 3000.
        var dir = new TempDir();
        dir.File("alpha/a1.txt", "1");
        dir.File("alpha/deep/d.txt", "12345");
        dir.File("beta/b.log", "22");
        dir.File("big.dat", new string('x', 3000));
        dir.File("readme.txt", "hello");
        dir.File("z.bin", "0123456789");
        return dir;
    }

    static (Window, FilePanel) Show(string path)
    {
        FilePanel.HoldLists = false;
        var library = MaskLibrary.Load();
        // The dark side of the themes file beside the test build, with the mask library's
        // families, gives the row colours.
        var palette = RowPalette.Load(ColourThemes.Load(Path.Combine(AppContext.BaseDirectory, "config", "colors", "themes.json")).Side("dark"), library.Families);
        var panel = new FilePanel();
        // The panel starts with one tab on the given path.
        panel.Init(new PanelState { Tabs = { new TabState { Path = path } } }, palette, library);
        var window = new Window { Width = 1000, Height = 700, Content = panel };
        window.Show();
        // Focus goes to the list so the key presses that follow reach it. RunJobs lets queued
        // dispatcher work finish before the test looks.
        panel.FocusList();
        Dispatcher.UIThread.RunJobs();
        return (window, panel);
    }

    /// <summary>
    /// The control's centre in window coordinates, which headless mouse input expects.
    /// </summary>
    static Point At(Window window, Control control) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;

    /// <summary>
    /// Down and up at one point make a click. RunJobs then lets its handlers run.
    /// </summary>
    static void Mouse(Window window, Control control, MouseButton button = MouseButton.Left)
    {
        var at = At(window, control);
        window.MouseDown(at, button);
        window.MouseUp(at, button);
        Dispatcher.UIThread.RunJobs();
    }

    static T Named<T>(FilePanel panel, string name) where T : Control => panel.FindControl<T>(name)!;

    /// <summary>A cell of the row with this name: 0 is the mark column, 2 the type.</summary>
    static DataGridCell Cell(FilePanel panel, string name, int column) =>
        panel.GetVisualDescendants().OfType<DataGridRow>().First(r => (r.DataContext as FileRow)?.Name == name)
            .GetVisualDescendants().OfType<DataGridCell>().ElementAt(column);

    /// <summary>
    /// Matched by prefix of the translated title, so text following the title in a header does not
    /// stop the match.
    /// </summary>
    static DataGridColumnHeader Header(FilePanel panel, string title) =>
        panel.GetVisualDescendants().OfType<DataGridColumnHeader>().First(h => (h.Content as string)?.StartsWith(Lang.T(title)) == true);

    /// <summary>
    /// Read from the grid's items; null until the folder has been counted.
    /// </summary>
    static long? DirSize(FilePanel panel, string name) =>
        Named<DataGrid>(panel, "List").ItemsSource!.Cast<FileRow>().First(r => r.Name == name).DirSize;

    /// <summary>
    /// Only names with a dot, which leaves out the folders alpha and beta but keeps .hid.
    /// </summary>
    static string[] Files(FilePanel panel) => panel.Names.Where(n => n.Contains('.')).ToArray();

    static string[] MarkedNames(FilePanel panel) => panel.Marked().Select(r => r.Name).Order().ToArray();

    /// <summary>
    /// A status with inlines is joined from its Run texts; otherwise the plain Text is used.
    /// </summary>
    static string Status(FilePanel panel) => Named<TextBlock>(panel, "Status") is { Inlines.Count: > 0 } rich
        ? string.Concat(rich.Inlines.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text))
        : Named<TextBlock>(panel, "Status").Text ?? "";

    [AvaloniaFact]
    public void BrowsesInOutBackForwardCrumbsAndSources()
    {
        using var dir = Tree();
        var (window, panel) = Show(dir.Path);
        string alpha = Path.Combine(dir.Path, "alpha");
        // One Down step puts the cursor on alpha, which Enter opens.
        Press(window, Key.Down);
        Press(window, Key.Enter);
        Assert.Equal(alpha, panel.CurrentPath);
        // Backspace goes up, and the cursor lands on the folder just left.
        Press(window, Key.Back);
        Assert.Equal(dir.Path, panel.CurrentPath);
        Assert.Equal("alpha", panel.CursorRow?.Name);
        // History is root, alpha, root: Back returns to alpha and Forward to the root again.
        Click(Named<Button>(panel, "BackButton"));
        Assert.Equal(alpha, panel.CurrentPath);
        Click(Named<Button>(panel, "ForwardButton"));
        Assert.Equal(dir.Path, panel.CurrentPath);

        var up = Path.GetDirectoryName(dir.Path)!;
        // The last crumb whose label is the parent's name, since that name could also appear
        // higher up in the path.
        Click(Named<StackPanel>(panel, "Crumbs").Children.OfType<Button>().Last(b => (b.Content as TextBlock)?.Text == Path.GetFileName(up)));
        Assert.Equal(up, panel.CurrentPath);

        Shown.Clear();
        Click(Named<ToggleButton>(panel, "DriveMenuButton"));
        // The home source: "/" would lead back to the folder last open under it.
        var home = Listing.Sources().First(s => s.Label == "~");
        // Avalonia reads a leading underscore as an access key and a doubled one as a literal
        // underscore, so the header is the tip written that way.
        Click(Shown.OfType<MenuItem>().First(m => m.Header as string == "_" + home.Tip.Replace("_", "__")));
        Assert.Equal(home.Root, panel.CurrentPath);
        window.Close();
    }

    [AvaloniaFact]
    public void SortsByEachColumnAndSwitchesViews()
    {
        using var dir = Tree();
        // Different years give a fixed order by modification time. .hid, written now, is the
        // newest.
        File.SetLastWriteTime(Path.Combine(dir.Path, "z.bin"), new DateTime(2020, 1, 1, 9, 0, 0));
        File.SetLastWriteTime(Path.Combine(dir.Path, "readme.txt"), new DateTime(2021, 1, 1, 8, 0, 0));
        File.SetLastWriteTime(Path.Combine(dir.Path, "big.dat"), new DateTime(2022, 1, 1, 7, 0, 0));
        dir.File(".hid", "h");
        var (window, panel) = Show(dir.Path);
        // First click sorts by size ascending (1, 5, 10, 3000 bytes); the second reverses it.
        Mouse(window, Header(panel, "РАЗМЕР"));
        Assert.Equal([".hid", "readme.txt", "z.bin", "big.dat"], Files(panel));
        Mouse(window, Header(panel, "РАЗМЕР"));
        Assert.Equal(["big.dat", "z.bin", "readme.txt", ".hid"], Files(panel));
        Mouse(window, Header(panel, "ТИП"));
        // The order follows the extensions bin, dat, hid, txt.
        Assert.Equal(["z.bin", "big.dat", ".hid", "readme.txt"], Files(panel));
        Mouse(window, Header(panel, "ВРЕМЯ"));
        Assert.Equal(["z.bin", "readme.txt", "big.dat", ".hid"], Files(panel));
        Mouse(window, Header(panel, "ДАТА"));
        Assert.Equal([".hid", "big.dat", "readme.txt", "z.bin"], Files(panel));
        Mouse(window, Header(panel, "ИМЯ"));
        // Sorting by name puts the folders before the files.
        Assert.Equal(["alpha", "beta", ".hid", "big.dat", "readme.txt", "z.bin"], panel.Names);

        var list = Named<DataGrid>(panel, "List");
        Click(Named<ToggleButton>(panel, "SimpleView"));
        // The simple view hides every column after the first two.
        Assert.All(list.Columns.Skip(2), c => Assert.False(c.IsVisible));
        Click(Named<ToggleButton>(panel, "DetailView"));
        Assert.All(list.Columns, c => Assert.True(c.IsVisible));

        // Ctrl+B turns on the flat view, which lists files of subfolders by relative path and
        // drops the folders themselves. The second press turns it off.
        Press(window, Key.B, RawInputModifiers.Control);
        Until(() => panel.Names.Contains(Path.Combine("alpha", "deep", "d.txt")));
        Assert.DoesNotContain("alpha", panel.Names);
        Assert.StartsWith(Lang.T("плоский вид") + " ·", Status(panel));
        Press(window, Key.B, RawInputModifiers.Control);

        // ShowHidden is static: it is restored in finally so other tests keep their setting.
        bool shown = Listing.ShowHidden;
        Listing.ShowHidden = false;
        try
        {
            panel.ReloadNow();
            Assert.DoesNotContain(".hid", panel.Names);
        }
        finally { Listing.ShowHidden = shown; }
        window.Close();
    }

    [AvaloniaFact]
    public void MarksBySpaceClickLassoMaskAndInvertWithSizes()
    {
        using var dir = Tree();
        var (window, panel) = Show(dir.Path);
        // Space marks alpha and starts counting its size, which Until waits to reach 6.
        Press(window, Key.Down);
        Press(window, Key.Space);
        Until(() => panel.Marked().FirstOrDefault()?.DirSize == 6);
        // A click in the mark column adds readme.txt to the marks.
        Mouse(window, Cell(panel, "readme.txt", 0));
        Assert.Equal(["alpha", "readme.txt"], MarkedNames(panel));

        // Lasso: pressed on big.dat's type cell, swept down to readme.txt.
        window.MouseDown(At(window, Cell(panel, "big.dat", 2)), MouseButton.Left);
        // Moving with the left button held sweeps marks from big.dat down to readme.txt; alpha
        // stays marked.
        window.MouseMove(At(window, Cell(panel, "readme.txt", 2)), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(window, Cell(panel, "readme.txt", 2)), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["alpha", "big.dat", "readme.txt"], MarkedNames(panel));

        // Invert flips the files only: big.dat and readme.txt lose their marks, z.bin gains one,
        // and alpha keeps its mark.
        Click(Named<Button>(panel, "InvertButton"));
        Assert.Equal(["alpha", "z.bin"], MarkedNames(panel));

        Named<TextBox>(panel, "MaskBox").Text = "*.txt *.dat";
        // Applying the mask replaces the marks: both matching files are marked and alpha is
        // cleared.
        Click(Named<Button>(panel, "MaskApply"));
        Assert.Equal(["big.dat", "readme.txt"], MarkedNames(panel));

        Press(window, Key.Space, RawInputModifiers.Shift);
        // 3000 + 5 = 3005 bytes in two objects, written with a space between digit groups.
        Assert.Equal(Lang.F("{0} байт · объектов {1}", "3 005", 2), Status(panel));

        // Alt+Shift+Enter counts every folder; beta reaching 2 shows the count ran.
        Press(window, Key.Enter, RawInputModifiers.Alt | RawInputModifiers.Shift);
        Until(() => panel.Names.Any() && DirSize(panel, "beta") == 2);
        window.Close();
    }

    [AvaloniaFact]
    public void CountedFolderSizesFollowNewFilesAndAFilterKeepsItsOwn()
    {
        using var dir = Tree();
        var (window, panel) = Show(dir.Path);
        Press(window, Key.Enter, RawInputModifiers.Alt | RawInputModifiers.Shift);
        Until(() => DirSize(panel, "alpha") == 6);
        // A new 4-byte file makes alpha 6 + 4 = 10 after the reload, so the counted size is taken
        // again, not kept.
        dir.File("alpha/more.log", "1234");
        panel.ReloadNow();
        Until(() => DirSize(panel, "alpha") == 10);

        // Enough files that the filter's index is still being built when the reload comes.
        for (int i = 0; i < 30000; i++) dir.File($"alpha/many/{i % 100}/{i}.log", "");
        panel.SetFilter("txt", ["*.txt"]);
        panel.ReloadNow();                     // the build under way is replaced by one for the same filter
        // Under *.txt only alpha, which holds text files, and readme.txt remain; beta holds none.
        Until(() => panel.Names.SequenceEqual(["alpha", "readme.txt"]));
        // Alpha shows 6, the bytes of its .txt files; more.log and the empty logs are left out.
        Assert.Equal(6, DirSize(panel, "alpha"));
        window.Close();
    }

    [AvaloniaFact]
    public void ReorderedColumnsSortAndMarkAsTheirOwn()
    {
        using var dir = Tree();
        var (window, panel) = Show(dir.Path);
        var list = Named<DataGrid>(panel, "List");
        // Index 5 is the size column and index 1 the name column; only the display order changes.
        list.Columns[5].DisplayIndex = 1;      // size before the name
        list.Columns[1].DisplayIndex = 0;      // the name before the marks
        Dispatcher.UIThread.RunJobs();
        Mouse(window, Header(panel, "РАЗМЕР"));
        // Sorting still goes by size (5, 10, 3000) after the move.
        Assert.Equal(["readme.txt", "z.bin", "big.dat"], Files(panel));
        // Clicking the row's first cell marks z.bin alone.
        Mouse(window, Cell(panel, "z.bin", 0));
        Assert.Equal(["z.bin"], MarkedNames(panel));
        window.Close();
    }

    [AvaloniaFact]
    public void FiltersQuicklyAndByAMaskFromTheLibrary()
    {
        using var dir = Tree();
        var (window, panel) = Show(dir.Path);
        panel.OpenQuickFilter();
        // Typing "re" into the quick filter leaves only readme.txt.
        window.KeyTextInput("re");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["readme.txt"], panel.Names);
        Press(window, Key.Escape);
        // Escape brings back all five top entries.
        Assert.Equal(5, panel.Names.Count());

        // DraftMasks supplies the masks that the library's "draft" item applies.
        panel.DraftMasks = () => ["*.txt"];
        var box = Named<ComboBox>(panel, "LibraryBox");
        // The drop-down is opened so its items exist before one is selected.
        box.IsDropDownOpen = true;
        Dispatcher.UIThread.RunJobs();
        box.SelectedItem = box.Items.OfType<LibraryItem>().First(i => i.Key == "draft");
        Until(() => panel.Names.SequenceEqual(["alpha", "readme.txt"]));
        Assert.True(panel.Filtered);
        // Three files in the tree match *.txt: a1.txt, d.txt and readme.txt.
        Assert.Contains("3", Named<TextBlock>(panel, "FilterText").Text);
        Click(Named<Button>(panel, "FilterClear"));
        Assert.False(panel.Filtered);
        Assert.Equal(5, panel.Names.Count());
        window.Close();
    }

    [Fact]
    public async Task FilterIndexHoldsFoldersWithMatchesAndCoversOnlyItsTree()
    {
        using var dir = new TempDir();
        dir.File("a/x.txt", "123");
        dir.File("a/b/y.txt", "45");
        dir.File("a/b/z.log", "000000");
        dir.File("c/w.log", "1");
        // Only x.txt and y.txt match, so 2 files. Folder a holds 3 + 2 = 5 bytes, and a/b holds 2
        // even when asked with a trailing separator.
        var index = await FilterIndex.BuildAsync(dir.Path, ["*.txt"], _ => { }, CancellationToken.None);
        Assert.Equal(2, index.Files);
        Assert.True(index.Holds(Path.Combine(dir.Path, "a"), out long a));
        Assert.Equal(5, a);
        Assert.True(index.Holds(Path.Combine(dir.Path, "a", "b") + Path.DirectorySeparatorChar, out long b));
        Assert.Equal(2, b);
        Assert.False(index.Holds(Path.Combine(dir.Path, "c"), out _));
        Assert.True(index.Covers(Path.Combine(dir.Path, "a", "b")));
        // Covers takes the root and its subfolders but not a sibling whose path merely starts with
        // the root's text.
        Assert.False(index.Covers(dir.Path + "x"));
    }

    [AvaloniaFact]
    public void TabsAreMadePinnedRenamedColouredDuplicatedMovedAndClosed()
    {
        // Settings and the saved session are set aside and restored when the test ends.
        using var kept = new KeptFiles(Settings.FilePath, Path.Combine(Paths.History, "session.json"));
        using var dir = Tree();
        var window = Open(dir.Path, Path.Combine(dir.Path, "beta"));
        var (panel, neighbour) = (Panel(window, true), Panel(window, false));
        // TabMenu is static and reset in finally so other tests see it off.
        FilePanel.TabMenu = true;
        try
        {
            panel.FocusList();
            // Ctrl+T adds a second tab.
            Press(window, Key.T, RawInputModifiers.Control);
            Assert.Equal(2, panel.Snap().Tabs.Count);
            // Tab buttons carry their index as an int Tag.
            ToggleButton TabButton(int index) => Named<WrapPanel>(panel, "Tabs").Children.OfType<ToggleButton>().First(b => b.Tag is int i && i == index);
            MenuItem Item(string header)
            {
                Shown.Clear();
                Dispatcher.UIThread.RunJobs();
                // A right click on the first tab opens its menu; a header is either a string or a
                // StackPanel whose first TextBlock holds the text.
                Mouse(window, TabButton(0), MouseButton.Right);
                return Shown.OfType<MenuItem>().First(m => m.Header as string == Lang.T(header)
                    || (m.Header as StackPanel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text == Lang.T(header));
            }

            Click(Item("Закрепить"));
            Assert.True(panel.Snap().Tabs[0].Pinned);

            Click(Item("Переименовать…"));
            var name = Shown.OfType<TextBox>().Last();
            name.Text = "work";
            // Enter raised on the rename box confirms the new title.
            name.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });
            Assert.Equal("work", panel.Snap().Tabs[0].Title);

            // The second child of the Метка header holds the colour swatches; the chosen swatch
            // sets a family id as the marker.
            var swatches = (StackPanel)((StackPanel)Item("Метка").Header!).Children[1];
            Click(swatches.Children.OfType<Button>().ElementAt(1));
            Assert.Contains(panel.Snap().Tabs[0].Marker, MaskLibrary.Load().Families.Select(f => f.Id));

            // Duplicate keeps both tabs here and gives the neighbour a pinned copy titled "work".
            Click(Item("Дублировать на соседнюю панель"));
            Assert.Equal(2, panel.Snap().Tabs.Count);
            Assert.Equal("work", neighbour.Snap().Tabs.Last(t => t.Pinned).Title);

            // Moving leaves one tab here; the neighbour now has its own tab, the copy and the
            // moved tab, 3 in all.
            Click(Item("Переместить на соседнюю панель"));
            Assert.Single(panel.Snap().Tabs);
            Assert.Equal(3, neighbour.Snap().Tabs.Count);

            panel.FocusList();
            Press(window, Key.T, RawInputModifiers.Control);
            // Ctrl+W closes the tab that Ctrl+T just opened.
            Press(window, Key.W, RawInputModifiers.Control);
            Assert.Single(panel.Snap().Tabs);
        }
        finally { FilePanel.TabMenu = false; }
        window.Close();
    }
}
