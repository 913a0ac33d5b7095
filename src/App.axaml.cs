using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PrivaVo.Core;
using PrivaVo.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace PrivaVo;

public partial class App : Application
{
    // The icon path is authored at 10×10 and runs off-centre, so it is
    // re-centred in its box and drawn at this scale. Applied to "icon" paths.
    private const double IconScale = 1.26;

    // The share of the theme brush's opacity that each rim brush keeps.
    public const double RimKeeps = 0.40;

    // Pictures of the menu glyphs, by (glyph, ink, size, variant): rebuilt
    // only when one of those changes or a colour is edited, so reopening the
    // same menu costs nothing.
    private static readonly System.Collections.Generic.Dictionary<(string Glyph, string Ink, int Size, string Variant), Bitmap> IconPictures = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Every tooltip waits 1.5 s before it shows, then the next follows at once.
        ToolTip.TipProperty.Changed.AddClassHandler<Control>((control, _) =>
        {
            // Set per control as each tip is assigned, which overrides the default delays for
            // every tooltip.
            control.SetValue(ToolTip.ShowDelayProperty, 1500);
            control.SetValue(ToolTip.BetweenShowDelayProperty, 0);
        });
        Control.LoadedEvent.AddClassHandler<Avalonia.Controls.Shapes.Path>((path, _) => CenterIcon(path),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Also runs when Data changes, since new geometry has different bounds and needs a fresh
        // offset.
        Avalonia.Controls.Shapes.Path.DataProperty.Changed.AddClassHandler<Avalonia.Controls.Shapes.Path>((path, _) => CenterIcon(path));
        // The dot inside a toggle's icon presenter is inked with the theme's tangerine.
        Control.LoadedEvent.AddClassHandler<Avalonia.Controls.Shapes.Ellipse>((dot, _) =>
        {
            // Only dots inside a toggle's icon presenter are recoloured; any other ellipse keeps
            // its own fill.
            if (dot.Parent is ContentControl { Name: "PART_ToggleIconPresenter" }
                && Current?.TryGetResource("Tangerine", Current.ActualThemeVariant, out var ink) == true
                && ink is IBrush brush)
                dot.Fill = brush;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // A menu icon, pre-rendered once for the given point size and the colour
    // behind the given ink key, at the given scaling. Null when the glyph is
    // unknown or the picture cannot be rendered.
    public static Bitmap? IconPicture(string glyph, string ink, double scaling, double points = 16)
    {
        try
        {
            if (Current is not { } app || !FilePanel.MenuGlyphs.TryGetValue(glyph, out var data))
                return null;

            // Points times display scaling, rounded and at least 1 pixel. Example: 16 pt at 1.5
            // gives 24 px.
            var size = Math.Max(1, (int)Math.Round(points * scaling));
            // The theme variant is part of the key because the same ink key resolves to a
            // different colour in each theme; without it a switch would keep the old theme's
            // pictures.
            var key = (glyph, ink, size, app.ActualThemeVariant.Key?.ToString());
            if (IconPictures.TryGetValue(key, out var cached)) return cached;

            var brush = app.TryGetResource(ink, app.ActualThemeVariant, out var resolved) && resolved is IBrush b ? b : Brushes.Gray;
            var geometry = Geometry.Parse(data)!;
            // Glyph data is authored in a 10-unit box, so it is scaled by size/10 to fill the
            // bitmap.
            geometry.Transform = new ScaleTransform(size / 10.0, size / 10.0);

            var drawing = new Avalonia.Controls.Shapes.Path { Data = geometry, Stroke = brush, StrokeThickness = size / 12.0, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
            Canvas box = new() { Width = size, Height = size, Children = { drawing } };
            // A control that is never shown still needs measuring and arranging before it renders,
            // or the picture comes out empty.
            box.Measure(new(size, size));
            box.Arrange(new(0, 0, size, size));

            // 96 DPI makes one bitmap pixel one device-independent unit, so size is in pixels.
            var picture = new RenderTargetBitmap(new(size, size), new(96, 96));
            picture.Render(box);
            return IconPictures[key] = picture;
        }
        catch { return null; }
    }

    // Icon geometry floats off-centre, so each "icon" path re-centres itself
    // on load and whenever its Data is set. RenderTransform moves the pixels
    // and never the layout, so the scale around the centre is safe in every
    // parent.
    private static void CenterIcon(Avalonia.Controls.Shapes.Path path)
    {
        if (!path.Classes.Contains("icon") || path.Data is not { } geometry)
            return;
        var bounds = geometry.Bounds;
        // Moves the geometry's centre onto (5, 5), the middle of the 10×10 box the icons are drawn
        // in. Example: bounds at X 1, width 6 give a shift of 5 - 4 = 1.
        var x = 5 - (bounds.X + bounds.Width / 2);
        var y = 5 - (bounds.Y + bounds.Height / 2);
        path.RenderTransformOrigin = RelativePoint.Center;
        // Translate comes before scale, so the geometry is centred first and then grown around the
        // path's own centre.
        path.RenderTransform = new TransformGroup
        {
            Children =
            {
                new TranslateTransform(x, y),
                new ScaleTransform(IconScale, IconScale),
            },
        };
    }

    // When set, the main window starts hidden instead of becoming the
    // desktop lifetime's main window.
    public static bool StartHidden { get; set; }

    // The brushes that get a faint "<key>Rim" twin in the application resources.
    private static readonly string[] Rims =
    [
        "BorderSoft",
        "Quasar",
        "RunBorder",
        "WarnBorder",
        "AmberBorder",
        "AmberInk",
        "DangerBorder",
        "SwitchBorder",
        "PinBorder",
        "TextMuted",
        "TextMain",
    ];

    // Rebuilt from the current theme's brushes on every theme switch.
    public static void DimRims()
    {
        if (Current is not { } app) return;
        foreach (var key in Rims)
            if (app.TryGetResource(key, app.ActualThemeVariant, out var kept) && kept is ISolidColorBrush brush)
                app.Resources[key + "Rim"] = new SolidColorBrush(brush.Color, brush.Opacity * RimKeeps);
    }

    // The rim twin of a single colour.
    public static IBrush Rim(Color colour, double opacity = 1) => new SolidColorBrush(colour, opacity * RimKeeps);

    // The rim twin of a solid brush; any other brush is returned unchanged.
    public static IBrush Rim(IBrush brush) => brush is ISolidColorBrush solid
        ? Rim(solid.Color, solid.Opacity)
        : brush;

    public override void OnFrameworkInitializationCompleted()
    {
        // Grain, Zebra and ListOpacity get values before any window is made, so resource lookups
        // from the views always find them.
        Resources["Grain"] = Grain(2);
        Resources["Zebra"] = Brushes.Transparent;
        Resources["ListOpacity"] = 1.0;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The theme has to be set before DimRims reads it, and the handler is added after that
            // first call so later theme switches rebuild the rims.
            RequestedThemeVariant = Variant(Startup.Take().Item1.Theme);
            DimRims();
            ActualThemeVariantChanged += (_, _) => DimRims();
            var main = new MainWindow();
            if (StartHidden)
                main.StartHidden();
            else
                desktop.MainWindow = main;
        }
        base.OnFrameworkInitializationCompleted();
    }

    // The paper grain, re-themed live: a faint noise brush laid over pane
    // fills. A level of zero or below turns it off.
    public static void SetGrain(double level)
    {
        if (Current is null) return;
        Current.Resources["Grain"] = level <= 0 ? Brushes.Transparent : Grain(level);
    }

    // Noise alpha cap per level — grayscale premultiplied noise, so alpha is the
    // dark cap. Builds one 256x256 noise tile, drawn at its native size and tiled.
    private static IBrush Grain(double level)
    {
        // Only these exact levels map to their own cap; any other level, including ones between
        // them, takes 5.
        var cap = level switch
        {
            0.25 => 1,
            0.5 => 2,
            1.0 => 3,
            3.0 => 9,
            _ => 5,
        };
        var tile = new WriteableBitmap(new(256, 256), new(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        // A fixed seed gives the same noise tile every time the grain is rebuilt, so changing the
        // level doesn't make the texture jump.
        var rng = new Random(7);
        using (var fb = tile.Lock())
        {
            var row = new byte[256 * 4];
            for (var y = 0; y < 256; y++)
            {
                for (var x = 0; x < 256; x++)
                {
                    var a = (byte)rng.Next(0, cap + 1);
                    // The colour is either equal to alpha or zero, which keeps the premultiplied
                    // rule colour ≤ alpha; half the pixels lighten and half darken.
                    var tone = rng.Next(2) == 0 ? a : (byte)0; // half grain lighter
                    row[x * 4] = tone;     // blue
                    row[x * 4 + 1] = tone; // green
                    row[x * 4 + 2] = tone; // red
                    row[x * 4 + 3] = a;    // alpha
                }
                // Rows are copied one at a time at RowBytes apart because the locked buffer's
                // stride may be wider than 256 × 4.
                Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, row.Length);
            }
        }
        return new ImageBrush(tile)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.Fill,
            DestinationRect = new RelativeRect(0, 0, 256, 256, RelativeUnit.Absolute),
        };
    }

    // Stock sizes of the text resources. SetFontStep shifts each by the step,
    // and by the chosen panel size (FontPanel) or UI size (all others).
    private static readonly (string Key, double Size)[] FontSizes =
    [
        ("FontBase", 13),
        ("FontPanel", 12),
        ("FontHeader", 11),
        ("FontButton", 10),
        ("FontHint", 8.5),
        ("FontSwitch", 10.5),
        ("FontCaption", 10.5),
        ("FontCrumb", 11),
    ];

    public static double UiSize { get; set; } = 13;
    public static double PanelSize { get; set; } = 12;

    public static void SetFontStep(int step)
    {
        if (Current is null) return;
        // A negative step shrinks by one point, a positive step grows by one and a half, and zero
        // keeps the stock size; the step's magnitude is ignored.
        var delta = step < 0 ? -1 : step > 0 ? 1.5 : 0;
        foreach (var (key, size) in FontSizes)
            Current.Resources[key] = size + delta + (key == "FontPanel" ? PanelSize - 12 : UiSize - 13);
    }

    // Registered web-font collections, by collection key — one per data
    // directory the downloaded faces live in.
    private static readonly System.Collections.Generic.Dictionary<string, WebFontCollection> WebCollections =
        new(System.StringComparer.OrdinalIgnoreCase);

    // Family name → collection key, so the font picker can offer web
    // families and Family can resolve them.
    public static readonly System.Collections.Generic.Dictionary<string, string> WebFamilies =
        new(System.StringComparer.OrdinalIgnoreCase);

    // A registered collection of downloaded faces.
    private sealed class WebFontCollection : FontCollectionBase
    {
        public WebFontCollection(Uri key) => Key = key;
        public override Uri Key { get; }
    }

    public static FontFamily Family(string name) => name switch
    {
        // Inter — the named face when loaded as a resource.
        "Inter" => Current?.Resources.TryGetResource("Inter", null, out var inter) == true
            && inter is FontFamily loaded ? loaded : new FontFamily("Inter"),
        // JetBrains Mono — always the embedded face.
        "JetBrains Mono" => new FontFamily("fonts:JetBrainsMono#JetBrains Mono"),
        // A downloaded family resolves from its blob's own collection.
        _ => WebFamilies.TryGetValue(name, out var web) ? new FontFamily($"{web}#{name}") : new FontFamily(name),
    };

    // Registers every downloaded web font.
    public static void LoadWebFonts()
    {
        foreach (var file in Core.WebFonts.Files())
            AddWebFont(file);
    }

    // Register a blob's face for the session, under a collection key shared
    // with every other face in the same data directory.
    public static string? AddWebFont(string file)
    {
        try
        {
            var directory = Path.GetFileName(Path.GetDirectoryName(file)) ?? "web";
            // Only letters and digits of the lower-cased directory name are kept, so the key forms
            // a valid Uri; directories that differ only in other characters share one collection.
            var host = "fonts:web-" + new string([.. directory.ToLowerInvariant().Where(char.IsLetterOrDigit)]);
            if (!WebCollections.TryGetValue(host, out var collection))
            {
                collection = new WebFontCollection(new Uri(host));
                FontManager.Current.AddFontCollection(collection);
                WebCollections[host] = collection;
            }
            // The GlyphTypeface borrows its stream for the font's lifetime, so
            // the blob is read into memory.
            var stream = new MemoryStream(File.ReadAllBytes(file));
            // Returns null without a family name when the bytes aren't a font the collection can
            // read.
            if (!collection.TryAddGlyphTypeface(stream, out var face) || face is null)
                return null;
            // The family name maps to its collection key, so Family can build "<key>#<family>"
            // later; a second face of the same family overwrites the mapping with the same key.
            WebFamilies[face.FamilyName] = host;
            return face.FamilyName;
        }
        catch { return null; }
    }

    public static void SetFonts(string ui, string panel)
    {
        if (Current is null) return;
        Current.Resources["FontUi"] = Family(ui);
        Current.Resources["FontGrid"] = Family(panel);
    }

    // Three independent frosted layers — window (AppBg), frames (PanelBg)
    // and lists (HeaderBg plus ListOpacity). A layer that is on takes the
    // density's opacity in every theme; an off layer stays fully opaque.
    public static void Glass(bool list, bool frame, bool window, string density = "mid")
    {
        if (Current is null) return;
        var (windowFill, frameFill, headerFill, listFill) = density switch
        {
            "light" => (RimKeeps, 0.58, 0.66, 0.64),
            "dense" => (0.72, 0.86, 0.9, 0.90),
            _ => (0.55, 0.72, 0.8, 0.8),
        };
        foreach (var theme in new[] { "dark", "codedark", "vault", "light" })
        {
            var dict = ThemeDictionary(theme);
            if (dict is null) continue;
            // Brush opacities are changed in place in all four themes, so switching theme keeps
            // the chosen frosting.
            foreach (var (key, value, on) in new[] { ("AppBg", windowFill, window), ("PanelBg", frameFill, frame), ("HeaderBg", headerFill, list) })
            {
                if (dict.TryGetValue(key, out var brush) && brush is SolidColorBrush sb)
                    sb.Opacity = on ? value : 1;
            }
        }
        Current.Resources["ListOpacity"] = list ? listFill : 1.0;
    }

    // Zebra stripes: "top" or "end" paints the theme's ListTop or ListEnd
    // colour, any other mode switches the stripes off.
    public static void SetZebra(string mode, string theme)
    {
        if (Current is null) return;
        var stripe = mode switch
        {
            "top" => "ListTop",
            "end" => "ListEnd",
            _ => null,
        };
        var colour = stripe is not null && ThemeDictionary(theme) is { } dict
            && dict.TryGetValue(stripe, out var value) && value is Color c ? c : (Color?)null;
        Current.Resources["Zebra"] = colour.HasValue ? new SolidColorBrush(colour.Value, 1) : Brushes.Transparent;
    }


    public static ThemeVariant Variant(string theme) => theme switch
    {
        "light" => ThemeVariant.Light,
        "codedark" => CodeDark,
        "vault" => VaultDark,
        _ => ThemeVariant.Dark,
    };


    /// <summary>
    /// Unknown theme names map to Dark through Variant, so they read the Dark dictionary.
    /// </summary>
    private static ResourceDictionary? ThemeDictionary(string theme) =>
        Current?.Resources.ThemeDictionaries.TryGetValue(Variant(theme), out var variant) == true
            ? variant as ResourceDictionary
            : null;

    // The original neutral-dark variant — a sub-theme of dark, so it falls
    // back to the Dark dictionary for keys it does not define.
    public static ThemeVariant CodeDark { get; } = new("CodeDark", ThemeVariant.Dark);

    // The vault colours over the dark base.
    public static ThemeVariant VaultDark { get; } = new("VaultDark", ThemeVariant.Dark);

    // One theme's colour behind a resource key as it was before the first
    // edit. Null when the theme has no such colour.
    private static readonly System.Collections.Generic.Dictionary<(string Theme, string Key), Color> Originals = new();

    public static Color? Default(string theme, string key) =>
        Originals.TryGetValue((theme, key), out var value) ? value
        : (ThemeDictionary(theme) is { } dict && dict.TryGetValue(key, out var v)
            ? v switch { ISolidColorBrush sb => sb.Color, Color c => c, _ => null }
            : null);

    // Recolour one resource in place, under every live reference — brushes are
    // shared instances, so mutating Color recolours a pane instantly; a bare
    // Color resource is replaced outright.
    public static void SetColour(string theme, string key, Color? colour)
    {
        var dict = ThemeDictionary(theme);
        if (dict is null || !dict.TryGetValue(key, out var resource)) return;
        // The first colour seen is recorded only once, so later edits never overwrite the default
        // that a null edit restores.
        if (!Originals.ContainsKey((theme, key)))
        {
            if (resource is ISolidColorBrush solid) Originals[(theme, key)] = solid.Color;
            else if (resource is Color plain) Originals[(theme, key)] = plain;
        }
        // No edit: return to the colour as it was before the first edit.
        var next = colour ?? (Originals.TryGetValue((theme, key), out var original) ? original : (Color?)null);
        if (next is not { } c2) return;
        // A bare Color is a value, so it has to be swapped in the dictionary; a brush is changed
        // in place so every control holding it updates.
        if (resource is Color) dict[key] = c2;
        else if (resource is SolidColorBrush brush) brush.Color = c2;
        else dict[key] = new SolidColorBrush(c2, 1);
        // Menu pictures were drawn in the old colour: they are drawn again when next asked for.
        IconPictures.Clear();
        // Editing a colour that has a rim twin rebuilds the rims, or they would keep the old
        // colour.
        if (System.Array.IndexOf(Rims, key) >= 0)
            DimRims();
    }

    // Row height: a base by font step, grown with the panel size, plus a
    // padding by row step — never below 15.
    public static void SetRowHeight(int fontStep, int rowStep)
    {
        if (Current is null) return;
        var uiStep = fontStep > 0 ? 25 : fontStep < 0 ? 20 : 22;
        var panelStep = PanelSize - 12;
        // Each point of panel size above 12 adds 1.6 px, rounded. Example: fontStep 1, PanelSize
        // 14, rowStep 0 gives 25 + 3 - 3 = 25.
        var fontSize = uiStep + Math.Round(panelStep * 1.6);
        var rowPadding = rowStep > 0 ? 0 : rowStep < 0 ? -6 : -3;
        // The floor of 15 holds even for small or negative panel sizes, e.g. fontStep -1,
        // PanelSize 8, rowStep -1 gives 20 - 6 - 6 = 8, raised to 15.
        Current.Resources["RowHeight"] = Math.Max(15, fontSize + rowPadding);
    }
}
