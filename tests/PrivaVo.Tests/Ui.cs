using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivaVo.Views;
using Xunit;

namespace PrivaVo.Tests;

/// <summary>Steps the window tests share: open the main window, wait, click, press a key.</summary>
static class Ui
{
    /// <summary>The main window, shown; with two folders, both panels stand in them, the left one with these marks.</summary>
    public static MainWindow Open(string? left = null, string? right = null, params string[] marks)
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        if (left is null || right is null) return window;
        Panel(window, true).Navigate(left);
        Panel(window, false).Navigate(right);
        Until(() => Panel(window, true).CurrentPath == left && Panel(window, false).CurrentPath == right
                    && Panel(window, true).Names.Any());
        if (marks.Length > 0) Panel(window, true).SetMarks(marks);
        return window;
    }

    public static FilePanel Panel(MainWindow window, bool left) => window.FindControl<FilePanel>(left ? "LeftPanel" : "RightPanel")!;

    public static T Until<T>(Func<T?> get)
    {
        for (int i = 0; i < 600 && get() is null or false; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(25); }
        var value = get();
        Assert.False(value is null or false, "не дождались");
        return value!;
    }

    /// <summary>A toggle flips before Click, as OnClick does; a menu item raises its own click.</summary>
    public static void Click(Control control)
    {
        if (control is ToggleButton toggle) toggle.IsChecked = toggle.IsChecked != true;
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    public static void Press(Window window, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        window.KeyPress(key, mods, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }
}
