/*
 * Drives the real main window through F2, F7, Shift+F4, F8, F5 and F6. Each test opens both panels
 * on scratch folders with Ui.Open and presses a key. It answers the dialog the window then owns
 * with Answer and polls the file system with Until, because the operations finish after the key
 * handler returns. Settings and session.json are handed to KeptFiles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PrivaVo.Core;
using PrivaVo.Views;
using Xunit;

using static PrivaVo.Tests.Ui;

namespace PrivaVo.Tests;

/// <summary>F2, F7, Shift+F4, F8, F5 and F6 pressed in the main window; its dialogs answered as a user answers them.</summary>
public class MainWindowOpsTests
{
    /// <summary>
    /// Lists the files the window writes while it runs: settings and the session file.
    /// </summary>
    static KeptFiles Kept() => new(Settings.FilePath, Path.Combine(Paths.History, "session.json"));

    /// <summary>The dialog the key opened: its field gets the text, if any, and OK is pressed.</summary>
    static void Answer(MainWindow window, string? text = null)
    {
        // Until polls the dispatcher because the dialog opens asynchronously after the key press.
        var dialog = Until(() => window.OwnedWindows.OfType<Dialog>().FirstOrDefault());
        if (text is not null) dialog.FindControl<TextBox>("Input")!.Text = text;
        dialog.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Running the jobs lets the OK handler start the operation before the caller begins
        // polling for its result.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void F2RenamesF7MakesAFolderF8DeletesIt()
    {
        using var kept = Kept();
        using var dir = new TempDir();
        using var other = new TempDir();
        dir.File("a.txt", "x");
        // The last argument marks a.txt in the left panel so that F2 acts on it.
        var window = Open(dir.Path, other.Path, "a.txt");
        Press(window, Key.F2);
        Answer(window, "b.txt");
        // The rename happens after the dialog closes, so the test waits for the new name.
        Until(() => File.Exists(Path.Combine(dir.Path, "b.txt")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "a.txt")));

        Press(window, Key.F7);
        Answer(window, "new");
        Until(() => Panel(window, true).CursorRow?.Name == "new");   // reloaded, cursor on it
        Assert.True(Directory.Exists(Path.Combine(dir.Path, "new")));

        Press(window, Key.F8);
        Answer(window);
        Until(() => !Directory.Exists(Path.Combine(dir.Path, "new")));
        Assert.True(File.Exists(Path.Combine(dir.Path, "b.txt")));
        window.Close();
    }

    [AvaloniaFact]
    public void F2OntoAnOtherCaseNameThatExistsLeavesBothFiles()
    {
        using var kept = Kept();
        using var dir = new TempDir();
        using var other = new TempDir();
        dir.File("a.txt", "small");
        dir.File("A.txt", "capital");
        var window = Open(dir.Path, other.Path, "a.txt");
        Press(window, Key.F2);
        // The field may show the name in either case, so the answer is always the other spelling.
        string old = Until(() => window.OwnedWindows.OfType<Dialog>().FirstOrDefault())!.FindControl<TextBox>("Input")!.Text!;
        Answer(window, old == "a.txt" ? "A.txt" : "a.txt");
        // The second OK dismisses the message reporting that the rename failed.
        Answer(window);                                                              // "Не переименовалось"
        // Both files remain under ordinal order, and a.txt still holds its own content.
        Assert.Equal(["A.txt", "a.txt"], Directory.GetFiles(dir.Path).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("small", File.ReadAllText(Path.Combine(dir.Path, "a.txt")));
        window.Close();
    }

    [AvaloniaFact]
    public void ShiftF4CreatesTheFileAndOpensItInTheEditor()
    {
        using var kept = Kept();
        using var dir = new TempDir();
        using var tools = new TempDir();
        // The script writes its first argument into a file named "opened" beside itself, so
        // reading that file shows which path the window launched the editor with.
        string editor = tools.File("editor", "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/opened\"\n");
        // The execute bit lets the window start the script, which needs a Unix shell.
        File.SetUnixFileMode(editor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Startup.Take().Settings is the live settings object. The finally block puts Editor and
        // NewFileExt back.
        var settings = Startup.Take().Settings;
        settings.Editor = editor;
        settings.NewFileOpen = true;
        StackPanel shown = null;
        // Captures the StackPanel of any flyout whose content is set. Disposing watch removes the
        // class handler.
        using var watch = ContentControl.ContentProperty.Changed.AddClassHandler<FlyoutPresenter>((p, _) => shown = p.Content as StackPanel);
        dir.File("readme.txt", "");
        var window = Open(dir.Path, dir.Path);
        try
        {
            Press(window, Key.F4, RawInputModifiers.Shift);
            var flyout = Until(() => shown);
            var name = flyout.GetLogicalDescendants().OfType<TextBox>().First();
            name.Text = "notes";
            // Picking the "md" chip chooses the extension; Enter in the name field then creates
            // notes.md.
            flyout.GetLogicalDescendants().OfType<ToggleButton>().First(b => b.Content as string == "md")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            name.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            string made = Path.Combine(dir.Path, "notes.md");
            Assert.True(File.Exists(made));
            Assert.Equal(made, Until(() => File.Exists(Path.Combine(tools.Path, "opened"))
                ? File.ReadAllText(Path.Combine(tools.Path, "opened")).Trim() : null));
            // The chosen extension is remembered in settings for the next Shift+F4.
            Assert.Equal("md", settings.NewFileExt);
        }
        finally { settings.Editor = ""; settings.NewFileExt = "txt"; window.Close(); }
    }

    [AvaloniaFact]
    public void F5CopiesWithThePanelsMaskAndF6Moves()
    {
        using var kept = Kept();
        using var dir = new TempDir();
        using var to = new TempDir();
        dir.File("a.txt", "a");
        dir.File("b.txt", "b");
        dir.File("sub/c.log", "c");
        dir.File("sub/d.txt", "d");
        var window = Open(dir.Path, to.Path);
        var left = Panel(window, true);
        // The panel filter admits only *.txt, yet the folder "sub" still lists. The wait lets it
        // appear before it is marked.
        left.SetFilter("txt", ["*.txt"]);
        Until(() => left.Names.Contains("sub"));
        left.SetMarks(["a.txt", "sub"]);
        Press(window, Key.F5);
        Answer(window);
        // The wait ends once the right panel has reloaded and shows the copied folder.
        Until(() => Panel(window, false).Names.Contains("sub"));                  // the other panel reloads
        Until(() => File.Exists(Path.Combine(to.Path, "a.txt")) && File.Exists(Path.Combine(to.Path, "sub", "d.txt")));
        // The panel's mask also applies inside a copied folder, so c.log stays behind.
        Assert.False(File.Exists(Path.Combine(to.Path, "sub", "c.log")));           // the mask leaves it out
        // b.txt was not marked, so it is not copied.
        Assert.False(File.Exists(Path.Combine(to.Path, "b.txt")));

        Press(window, Key.Escape);                                                   // filter off
        left.SetMarks(["b.txt"]);
        // F6 moves b.txt, so the test waits for it to appear in the target and leave the source.
        Press(window, Key.F6);
        Answer(window);
        Until(() => File.Exists(Path.Combine(to.Path, "b.txt")) && !File.Exists(Path.Combine(dir.Path, "b.txt")));
        window.Close();
    }
}
