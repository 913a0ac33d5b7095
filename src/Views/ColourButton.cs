/*
 * Shows a colour swatch button whose flyout edits one colour through a saturation/value spectrum,
 * a vertical hue strip, R/G/B fields and a hex field. Every editor sends its change to Set. Set
 * stores the colour, repaints the swatches, writes the value back into the other editors through
 * Show and raises ColourChanged. The _quiet flag is raised while code writes into the editors, so
 * their change handlers ignore those echoes instead of calling Set again. Opening the flyout
 * records the current colour as the "was" sample and refreshes every editor.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>
/// Кнопка цвета: образец на кнопке, во всплывашке — спектр (квадрат — насыщенность и яркость, полоса — оттенок)
/// и цифры. Всё одна правда: поменял хекс — сдвигается спектр, сдвинул спектр — меняется хекс.
/// </summary>
public sealed class ColourButton : Button
{
    readonly Border _swatch = new() { Width = 34, Height = 20, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1) };
    readonly ColorSpectrum _spectrum = new()                    // квадрат: насыщенность и яркость; оттенок — полоса рядом
    {
        Width = 240, Height = 200, Components = ColorSpectrumComponents.SaturationValue, Shape = ColorSpectrumShape.Box,
    };
    readonly ColorSlider _hue = new()
    {
        Orientation = Orientation.Vertical, Width = 22, Height = 200,
        ColorModel = ColorModel.Hsva, ColorComponent = ColorComponent.Component1,   // компонента 1 у Hsva — H
        IsAlphaVisible = false, IsPerceptive = false, IsRoundingEnabled = true,
        Margin = new Thickness(10, 0, 0, 0),
    };
    readonly TextBox _hex = Field(96), _r = Field(64), _g = Field(64), _b = Field(64);
    /// <summary>
    /// _was keeps the colour from when the flyout opened, while _now follows every change. Their
    /// outer-only corner radii let the two read as one joined pair.
    /// </summary>
    readonly Border _was = new() { Width = 40, Height = 22, CornerRadius = new CornerRadius(3, 0, 0, 3) };
    readonly Border _now = new() { Width = 40, Height = 22, CornerRadius = new CornerRadius(0, 3, 3, 0) };
    /// <summary>
    /// _colour is the single stored value, and Set compares against it to drop repeats.
    /// </summary>
    Color _colour;
    bool _quiet;                                                // синхронизация не зацикливается: трое текстов и спектр друг друга двигают

    public event Action<Color>? ColourChanged;

    public ColourButton(Color colour)
    {
        _colour = colour;
        Classes.Add("small");
        Padding = new Thickness(4, 3);
        _swatch[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSoft");   // обводка следует за темой

        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _swatch, new TextBlock { Text = "▾", VerticalAlignment = VerticalAlignment.Center } } };

        var channels = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 12, 0, 0), Children = { Label("R"), _r, Label("G", 8), _g, Label("B", 8), _b } };
        var readouts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 10, 0, 0), Children =
        {
            new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { _was, _now } },        // пара цветов склеена, лейблы — не
            Label("#", 12), _hex,
        } };
        ToolTip.SetTip(_was, Lang.T("Было")); ToolTip.SetTip(_now, Lang.T("Стало"));

        Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = new StackPanel { Margin = new Thickness(4),
            Children = { new StackPanel { Orientation = Orientation.Horizontal, Children = { _spectrum, _hue } }, channels, readouts } } };
        // Each opening resets the "was" sample to the current colour and rewrites every editor
        // with fromSpectrum false, so the spectrum and hue strip move to it as well.
        Flyout.Opened += (_, _) => { _was.Background = new SolidColorBrush(_colour); Show(_colour, false); };

        _spectrum.ColorChanged += (_, e) =>
        {
            if (_quiet) return;
            _quiet = true;
            // The hue strip gets a fully saturated, full-value colour of the same hue. This
            // happens under _quiet so the strip's own handler does not push the hue back into the
            // spectrum. Set then runs with fromSpectrum true, so Show does not overwrite the
            // spectrum the user is dragging.
            _hue.HsvColor = PureHue(_spectrum.HsvColor);
            _quiet = false;
            Set(e.NewColor, true);
        };
        _hue.ColorChanged += (_, _) =>
        {
            if (_quiet) return;
            // насыщенность и яркость спектра держим: полоса двигает только оттенок.
            var o = _spectrum.HsvColor;
            _quiet = true;
            _spectrum.HsvColor = new HsvColor(o.A, _hue.HsvColor.H, o.S, o.V);
            _quiet = false;
            Set(_spectrum.Color, true);
        };

        _hex.TextChanged += (_, _) =>
        {
            if (_quiet) return;
            // Accepts text with or without a leading '#' and surrounding spaces. Any length other
            // than six, such as "abc" or a half-typed value, is ignored until the text is
            // complete.
            var t = (_hex.Text ?? "").Trim().TrimStart('#');
            if (t.Length == 6 && Color.TryParse("#" + t, out var c)) Set(c, false, _hex);
        };
        foreach (var box in new[] { _r, _g, _b })
            box.TextChanged += (_, _) =>
            {
                // Set runs only when all three boxes parse as 0–255, so clearing R mid-edit leaves
                // the colour unchanged. The box being typed in is passed along so Show leaves its
                // text and caret alone.
                if (!_quiet && Byte(_r) is { } r && Byte(_g) is { } g && Byte(_b) is { } b) Set(Color.FromRgb(r, g, b), false, box);
            };

        Paint(colour);
    }

    /// <summary>Чистый оттенок для полосы: без насыщенности и яркости спектра.</summary>
    static HsvColor PureHue(HsvColor c) => new(1, c.H, 1, 1);

    static TextBox Field(double width) => new() { Width = width, MinWidth = 0, Classes = { "masks" }, HorizontalContentAlignment = HorizontalAlignment.Right };
    static TextBlock Label(string text, double left = 0) => new() { Text = text, Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 0, 0) };
    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a sign, so " 12" gives 12. "-1" and
    /// "300" fall outside the range and yield null.
    /// </summary>
    static byte? Byte(TextBox box) => int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v is >= 0 and <= 255 ? (byte)v : null;

    public Color Colour
    {
        get => _colour;
        // Setting from outside only repaints the swatches. It raises no ColourChanged and leaves
        // the flyout editors alone until the next opening refreshes them.
        set { _colour = value; Paint(value); }
    }

    /// <summary>Шесть цифр без «#», как в поле кнопки.</summary>
    public static string Hex(Color c) => $"{c.R:x2}{c.G:x2}{c.B:x2}";

    void Paint(Color c) => _swatch.Background = _now.Background = new SolidColorBrush(c);

    /// <summary>Один исток: и спектр, и поля приходят сюда. typed — поле, которое как раз печатают: в него текст не подставляется — палка поедет.</summary>
    void Set(Color c, bool fromSpectrum, TextBox? typed = null)
    {
        // Equal colours return early, so an echo or an unchanged value raises no event.
        if (c == _colour) return;
        _colour = c;
        Paint(c);
        Show(c, fromSpectrum, typed);
        ColourChanged?.Invoke(c);
    }

    void Show(Color c, bool fromSpectrum, TextBox? typed = null)
    {
        _quiet = true;
        if (!fromSpectrum)
        {
            // Assigning Color lets the spectrum derive its HSV value, and the hue strip then takes
            // the pure hue from that.
            _spectrum.Color = c;
            _hue.HsvColor = PureHue(_spectrum.HsvColor);
        }
        if (typed != _hex) _hex.Text = Hex(c);
        if (typed != _r) _r.Text = c.R.ToString(CultureInfo.InvariantCulture);
        if (typed != _g) _g.Text = c.G.ToString(CultureInfo.InvariantCulture);
        if (typed != _b) _b.Text = c.B.ToString(CultureInfo.InvariantCulture);
        _now.Background = new SolidColorBrush(c);
        _quiet = false;
    }
}
