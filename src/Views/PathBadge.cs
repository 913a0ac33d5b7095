using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace PrivaVo.Views;

// A path that never pushes its column wider than the room it is given. The intrinsic
// width is measured with TextLayout, and a path wider than its allotment fades at the
// right edge through an OpacityMask. One line only (TextWrapping.NoWrap); the clipping
// border docked after the caption takes whatever width is left.
//
// Styled as a Border, so themes and the `pathbadge` class apply to it as to any Border.
public sealed class PathBadge : Border
{
    private readonly TextBlock _caption, _path;
    private readonly Border    _clip;

    /// <summary>
    /// Without this override the type's own name would be the style key and Border styles would not
    /// match.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    public PathBadge(string side)
    {
        _caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        _path    = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
        _clip    = new Border { ClipToBounds = true };

        Classes.Add("pathbadge");
        _caption.Classes.Add(side);
        _clip.Child = _path;
        DockPanel.SetDock(_caption, Dock.Left);
        Child = new DockPanel { Children = { _caption, _clip } };

        // The fade depends on the clip's width, so every resize recomputes it.
        _clip.SizeChanged += (_, _) => Fade();
    }

    public string Caption { set => _caption.Text = value; }

    // The tooltip always carries the full path.
    public string Path
    {
        get => _path.Text ?? "";
        set { _path.Text = value; ToolTip.SetTip(this, value); Fade(); }
    }

    // While the text is wider than the clip, the last 20 pixels fade out. Once it fits,
    // no mask at all.
    private void Fade()
    {
        double width = _clip.Bounds.Width;
        string text = _path.Text ?? "";
        // Measured from the text itself, since the TextBlock's own width is capped by the clip. An
        // empty path needs zero width and so never fades.
        double need = text.Length == 0 ? 0 : new TextLayout(text,
            new Typeface(_path.FontFamily, _path.FontStyle, _path.FontWeight), _path.FontSize).WidthIncludingTrailingWhitespace;

        // A clip with no width yet (before first layout) gets no mask; SizeChanged reruns this
        // once it is sized.
        if (width <= 0 || need <= width) { _clip.OpacityMask = null; return; }
        _clip.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(Math.Max(0, width - 20), 0, RelativeUnit.Absolute),
            EndPoint   = new RelativePoint(width, 0, RelativeUnit.Absolute),
            GradientStops = { new GradientStop(Colors.Black, 0), new GradientStop(Colors.Transparent, 1) }
        };
    }
}
