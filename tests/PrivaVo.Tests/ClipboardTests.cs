/*
 * Checks the file clipboard. One test runs a cut-and-paste round trip of paths through a shown
 * window under a borrowed desktop lifetime, then clears the clipboard; the other checks which
 * names Clashes reports.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Xunit;

namespace PrivaVo.Tests;

public class ClipboardTests
{
    [AvaloniaFact]
    public void CutFilesComeBackWithTheCutFlag()
    {
        using var dir = new TempDir();
        // The paths include a space, a subfolder, Cyrillic and "#", to show they come back
        // unchanged.
        string[] paths = [dir.File("a b.txt", "1"), dir.File("sub/ж#1.txt", "2")];
        var window = new Window();
        // FileClipboard finds the window through the desktop lifetime, as in the program; the headless
        // session has none and its setter is closed after start-up.
        var field = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The previous lifetime is kept so the finally block can put it back for the other
        // headless tests.
        var was = field.GetValue(Application.Current);
        using var life = new ClassicDesktopStyleApplicationLifetime { MainWindow = window };
        field.SetValue(Application.Current, life);
        try
        {
            window.Show();
            Assert.True(FileClipboard.Put(0, paths, cut: true));
            var (got, cut) = FileClipboard.Get(0);
            Assert.Equal(paths, got);
            Assert.True(cut);
            FileClipboard.Clear(0);
            Assert.Empty(FileClipboard.Get(0).Paths);
        }
        finally { window.Close(); field.SetValue(Application.Current, was); }
    }

    [Fact]
    public void ClashesNameTheTwinsOnly() =>
        Assert.Equal(["x.txt"], FileClipboard.Clashes(["/a/x.txt", "/b/x.txt", "/c/y.txt"]));
}
