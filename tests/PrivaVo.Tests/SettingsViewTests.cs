/*
 * Drives the settings section, the colours section and the top bar of the real main window. It
 * checks that a choice changes the application resource at once and is written to settings.json.
 * Each test then restores the choice with the same buttons, so the shared application resources
 * end where they began.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using PrivaVo.Core;
using PrivaVo.Views;
using Xunit;

using static PrivaVo.Tests.Ui;

namespace PrivaVo.Tests;

/// <summary>SETTINGS fonts, COLORS and the top bar's Aa and row buttons: a choice applies at once and is in settings.json.</summary>
[Collection("Lang")]
public class SettingsViewTests
{
    /// <summary>
    /// Lists settings and session.json as the files these tests change.
    /// </summary>
    static KeptFiles Kept() => new(Settings.FilePath, Path.Combine(Paths.History, "session.json"));

    /// <summary>
    /// Reads an application-wide resource; a missing key throws.
    /// </summary>
    static object Resource(string key) => Application.Current!.Resources[key]!;

    /// <summary>
    /// Opens the main window with the named section already shown.
    /// </summary>
    static MainWindow Open(string section)
    {
        var window = Ui.Open();
        Click(window.FindControl<ToggleButton>(section)!);
        return window;
    }

    /// <summary>The first or last button in the section with this text; the page is rebuilt after each choice.</summary>
    static void Press(MainWindow window, string text, bool last = false)
    {
        // Button texts repeat across rows, hence the first or last choice.
        var buttons = window.FindControl<StackPanel>("SectionBody")!.GetLogicalDescendants().OfType<Button>().Where(b => b.Content as string == text);
        Click(last ? buttons.Last() : buttons.First());
    }

    [AvaloniaFact]
    public void FontChoiceAppliesAndIsKept()
    {
        using var kept = Kept();
        var window = Open("SectionSettings");
        var settings = Startup.Take().Settings;
        string family = settings.UiFont;
        // The panel font size is read before the change, so the +0.5 step can be checked.
        double panel = (double)Resource("FontPanel");
        try
        {
            Press(window, "Inter");
            // The last "+" in the section is the panel font's size step, which adds 0.5.
            Press(window, "+", last: true);                      // the panel font's size
            Assert.Equal("Inter", ((FontFamily)Resource("FontUi")).Name);
            Assert.Equal(panel + 0.5, Resource("FontPanel"));
            // The live settings object already holds the new panel size, and the file agrees with
            // it.
            Assert.Equal(("Inter", settings.PanelSize), (Settings.Load().UiFont, Settings.Load().PanelSize));
        }
        finally
        {
            // Restores the earlier family and takes the size back down one step.
            Press(window, family);
            Press(window, "−", last: true);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void ColourChangeRepaintsIsKeptAndGoesBack()
    {
        using var kept = Kept();
        var window = Open("SectionColors");
        string theme = Startup.Take().Settings.Theme;
        // The order of ColourButtons is fixed; the following comment names the rows taken.
        var pickers = window.FindControl<StackPanel>("SectionBody")!.GetLogicalDescendants().OfType<ColourButton>().ToList();
        // The first row is the window background, the sixth the file text, the fifteenth the first file-type rule.
        var rows = new[] { pickers[0], pickers[5], pickers[14] };
        foreach (var picker in rows)
        {
            // The hex field is the TextBox 96 wide in the picker's flyout. It takes the value
            // without "#", and the value is saved with "#".
            var hex = ((StackPanel)((Flyout)picker.Flyout!).Content!).GetLogicalDescendants().OfType<TextBox>().First(t => t.Width == 96);
            hex.Text = "123456";
            Dispatcher.UIThread.RunJobs();
        }
        var saved = Settings.Load().Colors[theme];
        // Each row saves under its own key: AppBg, @plain and a key starting with "rule:".
        Assert.Equal("#123456", saved["AppBg"]);
        Assert.Equal("#123456", saved["@plain"]);
        Assert.Equal("#123456", saved.Single(c => c.Key.StartsWith("rule:")).Value);
        // The theme brush for AppBg changes at once to the chosen colour.
        Assert.True(Application.Current!.TryGetResource("AppBg", window.ActualThemeVariant, out var brush));
        Assert.Equal(Color.Parse("#123456"), ((ISolidColorBrush)brush!).Color);

        // ↺ on each row: the theme's own colours again, shown, and nothing left in settings.json.
        foreach (var picker in rows)
            Click(((Grid)picker.Parent!).Children.OfType<Button>().Last());
        // After the reset buttons the theme's entry in settings is empty, and the same brush
        // object no longer has the custom colour.
        Assert.Empty(Settings.Load().Colors[theme]);
        Assert.All(rows, picker => Assert.NotEqual(Color.Parse("#123456"), picker.Colour));
        Assert.NotEqual(Color.Parse("#123456"), ((ISolidColorBrush)brush!).Color);
        window.Close();
    }

    [AvaloniaFact]
    public void FontStepAndRowDensityApplyAndAreKept()
    {
        using var kept = Kept();
        var window = Ui.Open();
        ToggleButton Top(string name) => window.FindControl<ToggleButton>(name)!;
        // Both steps start from normal, so the deltas are measured from the base values.
        Click(Top("FontNormal"));
        Click(Top("RowsNormal"));
        double font = (double)Resource("FontBase"), row = (double)Resource("RowHeight");
        try
        {
            Click(Top("RowsDense"));
            // Dense rows are 3 lower than normal.
            Assert.Equal(row - 3, Resource("RowHeight"));
            Click(Top("FontLarger"));
            // One larger font step adds 1.5, stored as FontStep 1 with RowDensity -1.
            Assert.Equal(font + 1.5, Resource("FontBase"));
            Assert.Equal((1, -1), (Settings.Load().FontStep, Settings.Load().RowDensity));
        }
        finally
        {
            // Puts both back to normal for the tests that follow.
            Click(Top("FontNormal"));
            Click(Top("RowsNormal"));
            window.Close();
        }
    }
}
