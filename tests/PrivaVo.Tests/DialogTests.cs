/*
 * Drives dialogs end to end in a headless session. Each test builds temporary folders, opens the
 * main window on them, presses the shortcut a user would press, finds controls by their caption or
 * tooltip, clicks them, and waits with Until for the result on disk or in the panels.
 */
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using PrivaVo.Core;
using PrivaVo.Views;
using Xunit;

using static PrivaVo.Tests.Ui;

namespace PrivaVo.Tests;

/// <summary>The dialogs and windows, opened the way a user opens them from the main window.</summary>
[Collection("Lang")]
public class DialogTests
{
    /// <summary>
    /// Every test takes this in a using, covering the settings file and the session and library
    /// files in the history folder.
    /// </summary>
    static KeptFiles Kept() => new(Settings.FilePath, Path.Combine(Paths.History, "session.json"), Path.Combine(Paths.History, "library.json"));

    /// <summary>
    /// First throws when no descendant matches, so a renamed caption fails the test here.
    /// </summary>
    static T Find<T>(StyledElement root, Func<T, bool> which) where T : class =>
        root.GetLogicalDescendants().OfType<T>().First(which);

    /// <summary>
    /// This is a prefix match on string content; a control whose content isn't a string never
    /// matches.
    /// </summary>
    static bool Says(ContentControl c, string text) => (c.Content as string ?? "").StartsWith(text);

    [AvaloniaFact]
    public void AltF9UnpacksThroughTheDialogIntoTheOtherPanel()
    {
        using var kept = Kept();
        using var from = new TempDir();
        using var to = new TempDir();
        from.File("in/a.txt", "x");
        from.File("in/b.txt", "y");                                // loose files: the smart mode gives them a folder
        ZipFile.CreateFromDirectory(Path.Combine(from.Path, "in"), Path.Combine(from.Path, "box.zip"));
        var window = Open(from.Path, to.Path, "box.zip");
        Press(window, Key.F9, RawInputModifiers.Alt);
        var dialog = Until(() => window.OwnedWindows.OfType<UnpackDialog>().FirstOrDefault());
        Click(Find<Button>(dialog, b => Says(b, "РАСПАКОВАТЬ")));
        // The zip holds two loose files, so they should land in a "box" folder in the other panel.
        Until(() => File.Exists(Path.Combine(to.Path, "box", "a.txt")));
        window.Close();
    }

    [AvaloniaFact]
    public void AltF5PacksInEveryFormatThisMachineOffers()
    {
        using var kept = Kept();
        using var from = new TempDir();
        using var to = new TempDir();
        from.File("doc.txt", "hello");
        var window = Open(from.Path, to.Path, "doc.txt");
        try
        {
            Press(window, Key.F5, RawInputModifiers.Alt);
            var dialog = Until(() => window.OwnedWindows.OfType<PackDialog>().FirstOrDefault());
            // Only visible chips whose caption is a format label count, which excludes the level
            // and encryption chips.
            var formats = dialog.GetLogicalDescendants().OfType<ToggleButton>()
                .Where(b => b.IsEffectivelyVisible && Archiver.Formats.Any(f => b.Content as string == f.Label)).ToList();
            Assert.Equal(Archiver.Formats.Length, formats.Count);
            Assert.False(formats.Single(b => Says(b, "SFX")).IsEnabled);      // SFX only on Windows
            // Every enabled chip gets checked, whatever the saved options already held.
            foreach (var chip in formats.Where(b => b.IsEnabled && b.IsChecked != true)) Click(chip);
            Click(Find<Button>(dialog, b => Says(b, "УПАКОВАТЬ")));
            // One archive is expected for each format this machine can make, named from the file's
            // base name "doc".
            foreach (var f in Archiver.Formats.Where(f => Archiver.Available(f.Id)))
                Until(() => File.Exists(Path.Combine(to.Path, "doc" + f.Ext)));
        }
        finally { Startup.Take().Settings.Pack = new(); window.Close(); }
    }

    [AvaloniaFact]
    public void ShiftF2ComparesFiltersChecksAndMarks()
    {
        using var kept = Kept();
        using var a = new TempDir();
        using var b = new TempDir();
        a.File("same.txt", "1"); b.File("same.txt", "1");
        a.File("left.txt", "only here");
        // Both files are four bytes long and share a write time, so only a content hash can tell
        // them apart.
        File.SetLastWriteTime(b.File("changed.bin", "bbbb"), File.GetLastWriteTime(a.File("changed.bin", "aaaa")));
        File.SetLastWriteTime(Path.Combine(b.Path, "same.txt"), File.GetLastWriteTime(Path.Combine(a.Path, "same.txt")));
        var window = Open(a.Path, b.Path);
        Press(window, Key.F2, RawInputModifiers.Shift);
        var diff = (DiffWindow)typeof(MainWindow).GetField("_diff", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        var grid = Find<DataGrid>(diff, _ => true);
        List<string> Shown() => ((DataGridCollectionView)grid.ItemsSource!).Cast<DiffRow>().Select(r => r.Entry.Rel).ToList();
        Until(() => Shown().Count > 0);
        // The first view lists only left.txt, which exists in just one folder.
        Assert.Equal(["left.txt"], Shown());
        Click(Find<ToggleButton>(diff, t => Says(t, "СОВПАВШИЕ")));
        Assert.Equal(["changed.bin", "same.txt"], Shown().Order());
        Click(Find<Button>(diff, t => Says(t, "ПРОВЕРИТЬ BLAKE3")));
        // The BLAKE3 check finds changed.bin's bytes differ and moves it out of the matches.
        Until(() => Shown().SequenceEqual(["same.txt"]));                       // other bytes leave the matches
        Click(Find<ToggleButton>(diff, t => Says(t, "ВСЕ РАЗЛИЧИЯ")));
        Assert.Equal(["changed.bin", "left.txt"], Shown().Order());
        Click(Find<Button>(diff, t => Says(t, "ОТМЕТИТЬ В ПАНЕЛЯХ")));
        // Two files are marked on the left (changed.bin and left.txt), but only changed.bin on the
        // right.
        Until(() => Panel(window, true).Marked().Count == 2);
        Assert.Equal(["changed.bin"], Panel(window, false).Marked().Select(r => r.Name));
        diff.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void CtrlFFindsByMaskGroupAgeAndRegexIntoThePanel()
    {
        using var kept = Kept();
        using var dir = new TempDir();
        dir.File("only1.txt", "1");
        dir.File("sub/only2.txt", "2");
        dir.File("only3.jpg", "3");
        File.SetLastWriteTime(dir.File("only4.txt", "4"), DateTime.Now.AddDays(-30));
        dir.File("notes.txt", "5");
        var window = Open(dir.Path, dir.Path);
        Press(window, Key.F, RawInputModifiers.Control);
        var search = (SearchWindow)typeof(MainWindow).GetField("_search", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        var keys = Find<TextBox>(search, t => t.PlaceholderText?.Contains("IMG") == true);
        // "/[a/" is an unreadable regex; the error text must use the theme's BurnInk brush.
        keys.Text = "/[a/";
        Dispatcher.UIThread.RunJobs();
        var error = Find<TextBlock>(search, t => t.Text?.StartsWith("Выражение не читается") == true);
        Assert.Equal(search.FindResource(search.ActualThemeVariant, "BurnInk"), error.Foreground);
        Assert.NotNull(error.Foreground);
        keys.Text = "only*, /\\d/";
        Dispatcher.UIThread.RunJobs();
        Click(Find<ToggleButton>(search, t => ToolTip.GetTip(t) is string tip && tip.StartsWith("*.txt")));
        Click(Find<ToggleButton>(search, t => Says(t, "ЗА НЕДЕЛЮ")));
        Click(Find<Button>(search, t => Says(t, "НАЙТИ")));
        var toPanel = Find<Button>(search, t => Says(t, "В ПАНЕЛЬ"));
        Until(() => toPanel.IsEnabled);
        Click(toPanel);
        Assert.True(Panel(window, true).Searching);
        // The *.txt group drops only3.jpg and the one-week age drops only4.txt; notes.txt matches
        // neither key. The subfolder file keeps its relative path.
        Assert.Equal(["only1.txt", Path.Combine("sub", "only2.txt")], Panel(window, true).Names.Order());
        search.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void SnapshotIsSavedRenamedAndDeleted()
    {
        using var kept = Kept();
        var library = MaskLibrary.Load();
        var anchor = new Button();
        var window = new Window { Content = anchor };
        window.Show();
        StackPanel shown = null;
        // Each time a flyout presenter gets content, its panel is captured, so Flyout can wait for
        // the flyout an action opens.
        using var watch = ContentControl.ContentProperty.Changed.AddClassHandler<FlyoutPresenter>((p, _) => shown = p.Content as StackPanel);
        StackPanel Flyout(Action open) { shown = null; open(); return Until(() => shown); }
        Button Named(StackPanel flyout, string text) => Find<Button>(flyout, b => Says(b, text));
        // The library also keeps a "latest" snapshot; any other one must be unique.
        Snapshot Saved() => Assert.Single(MaskLibrary.Load().Snapshots, s => s.Id != "latest");

        var save = Flyout(() => SnapshotDialog.Save(anchor, library, new Snapshot { Left = new PanelSnap { Path = "/x" } }, _ => { }, () => { }));
        Find<ComboBox>(save, _ => true).Text = "работа";
        Click(Named(save, "В СПИСОК"));
        Assert.Equal("работа", Saved().Name);

        var edit = Flyout(() => SnapshotDialog.Edit(anchor, library, library.Snapshots.First(s => s.Id == Saved().Id), _ => { }, () => { }));
        Find<TextBox>(edit, _ => true).Text = "дом";
        Click(Named(edit, "ПЕРЕИМЕНОВАТЬ"));
        Assert.Equal("дом", Saved().Name);

        edit = Flyout(() => SnapshotDialog.Edit(anchor, library, library.Snapshots.First(s => s.Id == Saved().Id), _ => { }, () => { }));
        Click(Named(edit, "УДАЛИТЬ"));
        Assert.DoesNotContain(MaskLibrary.Load().Snapshots, s => s.Id != "latest");
        window.Close();
    }
}
