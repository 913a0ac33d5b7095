/*
 * Builds the colour and font pages of the settings section in code, adding controls to
 * SectionBody. The colour page has one ColourRow per look key and per Total Commander rule from
 * the side palette. Each row starts from a saved override in Overrides(ThemeKey) when one parses,
 * and sends edits on to App or to the plain and rule brushes. ChipRow builds the one-of-many rows
 * for grain, backdrop, zebra and density: a click runs the row's callback, moves the check to the
 * clicked chip and saves. FillFonts builds two font blocks whose callbacks store the choice and
 * reapply it through SetFontStep.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

/// <summary>
/// The colour and font pages of the settings section.
/// </summary>
public partial class MainWindow
{
    // ---- COLOUR PAGE ----

    private void FillColors()
    {
        // Local helper that adds one dimmed paragraph with an 8-pixel bottom gap; only the
        // current-theme line uses it.
        void Line(string text) => SectionBody.Children.Add(new TextBlock
        {
            Text = text,
            Classes = { "dim" },
            Margin = new Thickness(0, 0, 0, 8),
        });
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(new TextBlock { Text = "COLORS", FontWeight = FontWeight.SemiBold, FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center });
        SectionBody.Children.Add(header);

        // The reset button goes in the header's Auto column, so it sits to the right of the title.
        var reset = new Button { Content = Lang.T("ВЕРНУТЬ ВСЕ ЦВЕТА ТЕМЫ"), Classes = { "small" }, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(reset, Lang.T("Все цвета этой темы — окна, панелей и типов файлов — к исходным."));
        reset.Click += (_, _) =>
        {
            // Keys are copied with ToList before the loop. "@" and "rule:" keys are not theme
            // keys, so they are skipped here; clearing the map below drops them too, and
            // RepaintRows draws them from the theme again.
            foreach (var key in Overrides(ThemeKey).Keys.ToList())
                if (!key.StartsWith("@") && !key.StartsWith("rule:")) App.SetColour(ThemeKey, key, null);
            // Zebra stripes take their colours from the list background, so they are recomputed
            // after the colours change.
            App.SetZebra(_settings.Zebra, ThemeKey);
            Overrides(ThemeKey).Clear();
            _settings.Save();
            RepaintRows();                       // the key set changed, so rebuild the rows
            // The page is cleared before FillColors runs again; without this the rebuilt controls
            // would be added below the old ones. Lang.Walk then runs over the new controls.
            SectionBody.Children.Clear();
            FillColors();
            Lang.Walk(SectionBody);
        };
        Grid.SetColumn(reset, 1);
        header.Children.Add(reset);

        // Any theme name not listed falls through to "Briterel Dark".
        Line(Lang.F("Тема сейчас: {0}. У каждой темы свои цвета — чтобы настроить другую, выберите её под солнцем наверху.",
            _settings.Theme switch { "light" => "Briterel Light", "codedark" => "Briterel Code Dark", "vault" => "Briterel Vault Dark", _ => "Briterel Dark" }));

        // Three columns: window and panel rows on the left, a fixed 40-pixel gap, and file-type
        // rules on the right. MinWidth keeps both halves readable.
        var card = new Grid { ColumnDefinitions = new ColumnDefinitions("*,40,*"), MinWidth = 1060, Margin = new Thickness(0, 6, 0, 0) };
        var window = new StackPanel { Spacing = 4 };
        var lists = new StackPanel { Spacing = 4 };
        Grid.SetColumn(lists, 2);
        card.Children.Add(window);
        card.Children.Add(lists);
        SectionBody.Children.Add(card);

        window.Children.Add(Caption("ОКНО И ПАНЕЛИ"));
        // The side palette supplies the "@plain" brush and the ordered rule list shown below.
        var side = RowPalette.Load(Themes.Side(ThemeKey), _library.Families);
        // The starting colour for "@plain" comes from the palette brush, or null when that brush
        // is not a solid colour. Every other key starts from App.Default.
        foreach (var (key, label) in LookKeys)
            window.Children.Add(ColourRow(Lang.T(label), key,
                key == "@plain" ? (side.Plain as ISolidColorBrush)?.Color : App.Default(ThemeKey, key)));

        lists.Children.Add(Caption("ТИПЫ ФАЙЛОВ · ПРАВИЛА TC"));
        // Rule rows are keyed "rule:" plus the label. A brush that is not solid gives null, and
        // ColourRow then shows gray.
        foreach (var (label, brush) in side.Rules)
            lists.Children.Add(ColourRow(label, "rule:" + label, (brush as ISolidColorBrush)?.Color));

        lists.Children.Add(new TextBlock
        {
            Text = Lang.T("Правила и порядок — из темы Total Commander (config\\colors); здесь меняется только цвет. Первое подходящее правило побеждает, как в TC."),
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });

        // The same three-column split as the card above, so the two halves of the grid line up.
        var glass = new Grid { ColumnDefinitions = new ColumnDefinitions("*,40,*") };
        var backdropColumn = new StackPanel { Spacing = 2 };
        backdropColumn.Children.Add(GrainRow());
        backdropColumn.Children.Add(BackdropRow());
        var zebraColumn = new StackPanel { Spacing = 2 };
        zebraColumn.Children.Add(ZebraRow());
        zebraColumn.Children.Add(DensityRow());
        Grid.SetColumn(zebraColumn, 2);
        glass.Children.Add(backdropColumn);
        glass.Children.Add(zebraColumn);
        SectionBody.Children.Add(Card("СПИСОК И ОКНО", glass));
    }

    /// <summary>The grain printed over the list background: 0 is a clean gradient.</summary>
    private Control GrainRow() => ChipRow("Зерно",
        "Мелкое зерно поверх фона списка, как у плёнки. Заодно сглаживает ступени градиента. 0 — чистый градиент; ¼ и ½ — тоньше единицы.",
        new[] { ("0", (object)0d), ("¼", 0.25), ("½", 0.5), ("1", 1d), ("2", 2d), ("3", 3d) }, CurrentGrain, value =>
        {
            // The grain is stored separately for glass and non-glass modes. App.SetGrain is then
            // given CurrentGrain, not the raw chip value.
            if (_settings.Glass) _settings.GlassGrain = (double)value;
            else _settings.Grain = (double)value;
            App.SetGrain(CurrentGrain);
        });

    /// <summary>Every other list row in the top or bottom colour of the list background, or none.</summary>
    private Control ZebraRow() => ChipRow("Строки через одну",
        "Каждая вторая строка списка — цветом верха или низа фона списка. Цвета берутся из строк «Фон списка» выше и меняются вместе с ними.",
        new[] { ("НЕТ", (object)""), ("ВЕРХ", (object)"top"), ("НИЗ", (object)"end") }, _settings.Zebra,
        value =>
        {
            // An empty string is the НЕТ chip.
            _settings.Zebra = (string)value;
            App.SetZebra(_settings.Zebra, ThemeKey);
        },
        captionWidth: 170);

    /// <summary>The window's own background, or the Windows 11 MICA / ACRYLIC backdrop, with the
    /// «panels only» box beside the chips.</summary>
    private Control BackdropRow() => ChipRow("Фон окна",
        "Прозрачность Windows 11: сквозь окно размыто видны обои (MICA) или то, что под окном (ACRYLIC). Рисует сам Windows, программе это почти ничего не стоит. На Windows 10 и при выключенных эффектах прозрачности фон остаётся своим.",
        new[] { ("СВОЙ", (object)""), ("MICA", "mica"), ("ACRYLIC", "acrylic") },
        _settings.Glass ? _settings.Backdrop : "",
        value =>
        {
            // Choosing СВОЙ ("") leaves the saved Backdrop as it was. That keeps the last MICA or
            // ACRYLIC choice, while only glass is switched off; the chip row's start value shows
            // "" whenever Glass is off.
            if ((string)value != "") _settings.Backdrop = (string)value;
            SetGlass((string)value != "");
        },
        BackdropPanelsBox());

    /// <summary>How much of the MICA or ACRYLIC backdrop the programme's own fills let through.</summary>
    private Control DensityRow() => ChipRow("Плотность фона",
        "Насколько фоны программы пропускают подложку MICA или ACRYLIC: ЛЕГКО — больше обоев, ПЛОТНО — больше своих цветов. Меняется только краска программы; при своём фоне не действует.",
        new[] { ("ЛЕГКО", (object)"light"), ("СРЕДНЕ", (object)"mid"), ("ПЛОТНО", (object)"dense") }, _settings.BackdropDensity,
        v => { _settings.BackdropDensity = (string)v; UpdateGlass(); },
        captionWidth: 170);

    /// <summary>Limits the backdrop to the file panels; the top bar, buttons and gaps stay solid.</summary>
    private Control BackdropPanelsBox()
    {
        // The checkbox is not one of the ChipRow chips, so it saves the settings itself.
        var box = new CheckBox
        {
            Content = Lang.T("Только файловые панели"),
            IsChecked = _settings.BackdropPanelsOnly,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(box, Lang.T("При MICA или ACRYLIC размываются только панели с файлами; верхняя строка, кнопки и промежутки остаются плотными."));
        box.IsCheckedChanged += (_, _) =>
        {
            // A null IsChecked counts as unchecked.
            _settings.BackdropPanelsOnly = box.IsChecked ?? false;
            UpdateGlass();
            _settings.Save();
        };
        return box;
    }

    /// <summary>A captioned row of mutually exclusive chips; choosing one applies it and saves the settings.</summary>
    /// <param name="captionWidth">The minimum width of the row's caption column.</param>
    private Control ChipRow(string caption, string tip, (string Label, object Value)[] choices, object current, Action<object> choose,
        Control? after = null, double captionWidth = 110)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Height = 34 };
        row.Children.Add(new TextBlock
        {
            Text = Lang.T(caption), VerticalAlignment = VerticalAlignment.Center, MinWidth = captionWidth, Margin = new Thickness(0, 0, 12, 0),
        });
        // The tip is attached only to the caption text, not to the chips.
        ToolTip.SetTip(row.Children[0], Lang.T(tip));

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetColumn(chips, 1);
        // Every chip's click handler shares this list. It is full by the time any click can
        // happen, because clicks come only after the row is built.
        var buttons = new System.Collections.Generic.List<ToggleButton>();
        foreach (var (name, value) in choices)
        {
            // Equals compares the boxed values. A double chip such as 0.25 matches a current value
            // of 0.25d, but a current value boxed as another type, such as int 0, leaves no chip
            // checked.
            var button = new ToggleButton { Content = Lang.T(name), Classes = { "switch", "pick" }, MinWidth = 32, IsChecked = Equals(value, current), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0) };
            button.Click += (_, _) =>
            {
                choose(value);
                // A ToggleButton flips itself when clicked. Resetting every chip here means
                // clicking the already checked chip keeps it checked, rather than leaving the row
                // with none.
                foreach (var other in buttons) other.IsChecked = other == button;
                _settings.Save();
            };
            buttons.Add(button);
            chips.Children.Add(button);
        }
        // The optional extra control goes in the same horizontal panel, just after the last chip.
        if (after is not null) chips.Children.Add(after);
        row.Children.Add(chips);
        return row;
    }

    /// <summary>A card that groups this page's rows under a caption.</summary>
    private static Border Card(string title, params Control[] rows)
    {
        // The caption is translated here; the rows come already built.
        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(new TextBlock { Text = Lang.T(title), Classes = { "caption" }, Margin = new Thickness(0, 0, 0, 2) });
        foreach (var row in rows) body.Children.Add(row);
        return new Border { Classes = { "subcard" }, Child = body, Margin = new Thickness(0, 20, 0, 4) };
    }

    /// <summary>A section label, as printed next to the rows under it.</summary>
    private static TextBlock Caption(string text) => new() { Text = text, Classes = { "caption" }, Margin = new Thickness(0, 6, 0, 4) };

    /// <summary>
    /// The shown colour comes from the saved override when it parses, otherwise from original,
    /// otherwise gray. Example: map["k"]="#FF0000" shows red; an unparsable entry falls back to
    /// original.
    /// </summary>
    private Control ColourRow(string caption, string key, Color? original)
    {
        var map = Overrides(ThemeKey);
        Color value = map.TryGetValue(key, out var raw) && Color.TryParse(raw, out var parsed) ? parsed
                      : original ?? Colors.Gray;
        // The 176-pixel column keeps hex codes aligned from row to row; the last 30 pixels hold
        // the ↺ button.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,176,30"), Height = 28 };
        row.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        var picker = new ColourButton(value) { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(picker, 1);
        var code = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(code, 2);
        var back = new Button { Content = "↺", Classes = { "small" }, Padding = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(back, Lang.T("Вернуть исходный цвет."));
        Grid.SetColumn(back, 3);
        row.Children.Add(picker);
        row.Children.Add(code);
        row.Children.Add(back);

        // Keeps the picker swatch and its hex text in step; both handlers below and the first
        // paint use it.
        void Show(Color colour)
        {
            picker.Colour = colour;
            code.Text = ColourButton.Hex(colour);
        }
        // "@plain" and the "rule:…" rows are not theme keys: their own tables feed their own spot.
        picker.ColourChanged += colour =>
        {
            // Only the theme-key branch writes the map and saves here. key[5..] strips the
            // five-character "rule:" prefix to get the rule label.
            if (key == "@plain") SetPlainBrush(new SolidColorBrush(colour));
            else if (key.StartsWith("rule:")) SetRuleBrush(key[5..], new SolidColorBrush(colour));
            else { App.SetColour(ThemeKey, key, colour); App.SetZebra(_settings.Zebra, ThemeKey); map[key] = "#" + ColourButton.Hex(colour); _settings.Save(); }
            Show(colour);
        };
        back.Click += (_, _) =>
        {
            // This runs for every key, including "@plain" and rule keys, before the map entry is
            // removed.
            App.SetColour(ThemeKey, key, App.Default(ThemeKey, key));
            App.SetZebra(_settings.Zebra, ThemeKey);
            // The override leaves the saved map; "@plain" and rule rows are repainted from the theme again.
            if (map.Remove(key)) { _settings.Save(); RepaintRows(); }
            // "@plain" and rule rows have no theme key: they show the colour the theme's palette gives.
            Show(App.Default(ThemeKey, key) ?? original ?? Colors.Gray);
        };
        // Paints the starting value before the row is returned.
        Show(value);
        return row;
    }

    // ---- FONT PAGE ----

    private void FillFonts()
    {
        // Matching is case-insensitive. Inter and JetBrains Mono are added by name so they count
        // as installed even if they are not system fonts.
        var installed = new System.Collections.Generic.HashSet<string>(Avalonia.Media.FontManager.Current.SystemFonts.Select(f => f.Name), StringComparer.OrdinalIgnoreCase) { "Inter", "JetBrains Mono" };
        // Every web family, sorted case-insensitively, is offered after the preferred fonts.
        var all = App.WebFamilies.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // Two fonts, two jobs: the programme's own chrome, and what shows in the panes.
        // Выбор сразу применяется и сохраняется: SetFontStep пересчитывает размеры и строки и пишет настройки.
        void Apply() { App.SetFonts(_settings.UiFont, _settings.PanelFont); SetFontStep(_settings.FontStep); }
        // Preferred UI fonts appear only if installed, ahead of the sorted web families. Sizes run
        // from 11 to 16. A size choice sets both App.UiSize and the saved setting before Apply.
        FontBlock("ШРИФТ ПРОГРАММЫ", UiFonts.Where(installed.Contains).Concat(all), _settings.UiFont, _settings.UiSize, 11, 16,
            family => { _settings.UiFont = family; Apply(); }, size => { App.UiSize = _settings.UiSize = size; Apply(); });
        // Panel sizes run from 10 to 16, and choosing one sets both App.PanelSize and the saved
        // setting.
        FontBlock("ШРИФТ ПАНЕЛЕЙ", PanelFonts.Where(installed.Contains).Concat(all), _settings.PanelFont, _settings.PanelSize, 10, 16,
            family => { _settings.PanelFont = family; Apply(); }, size => { App.PanelSize = _settings.PanelSize = size; Apply(); });
        Note("Размер — для среднего положения Aa наверху; меньшее и большее считаются от него.");
    }
}
