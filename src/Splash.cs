using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivaVo;

/// <summary>Заставка: от запуска, пока главное окно не встало (Settings.Splash).</summary>
static class Splash
{
    static Window? _window;

    public static void Show()
    {
        _window = new Window
        {
            Width = 360, Height = 120, CanResize = false, ShowInTaskbar = false, Topmost = true,
            WindowDecorations = WindowDecorations.None,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.Parse("#FF1D2022")),
            Content = new TextBlock
            {
                Text = "PrivaVo", FontSize = 28, FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#FFEDF2F4")),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        _window.Show();
    }

    public static void Close()
    {
        _window?.Close();
        _window = null;
    }
}
