/*
 * Shows a DiffView in its own themed window and restores the saved position and size from Settings
 * when they are usable. Escape first asks the view to stop, and closing stores the bounds, saves
 * the settings and shuts the view down.
 */
using Avalonia.Controls;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>Standalone DIFF window — a second window next to the main UI.</summary>
public sealed class DiffWindow : Window
{
    private readonly Settings _settings;
    public DiffView View { get; } = new();

    public DiffWindow(Settings settings, WindowIcon icon)
    {
        _settings = settings;
        Title = "PrivaVo — DIFF";
        Icon = icon;
        MinWidth = 720;
        MinHeight = 420;
        // These dynamic resource bindings follow the app's resource keys, so a theme change
        // updates the colours and font while the window is open.
        this[!BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AppBg");
        this[!ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextMain");
        this[!FontFamilyProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontUi");
        Content = View;

        // Remember the last size/position; centre on first launch.
        var b = settings.DiffBounds;
        // Saved bounds are used only if there are exactly four values and they meet the minimums;
        // for example, a saved width of 600 is below 720, so the window centres at 1200×760.
        if (b is { Length: 4 } && b[2] >= MinWidth && b[3] >= MinHeight)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new Avalonia.PixelPoint((int)b[0], (int)b[1]);
            Width = b[2]; Height = b[3];
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 1200; Height = 760;
        }

        // ESC keeps its meaning: stop a running comparison, otherwise close.
        KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Escape) return;
            // The window closes only when Stop returns false; when Stop returns true, it stays
            // open.
            if (!View.Stop()) Close();
            e.Handled = true;
        };
        Closing += (_, _) =>
        {
            // Bounds are not recorded while the window is maximised or minimised, so the last
            // normal bounds remain stored; the settings are still saved.
            if (WindowState == WindowState.Normal)
                _settings.DiffBounds = [Position.X, Position.Y, Width, Height];
            _settings.Save();
            View.Shutdown();
        };
    }
}
