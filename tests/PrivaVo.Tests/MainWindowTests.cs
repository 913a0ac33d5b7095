/*
 * Opens the main window and checks the language switch, the side sections, a size setting that is
 * stored at once, F1 help, and minimising to the tray. Texts collects every TextBlock's text so
 * the asserts can look for a phrase wherever it is shown.
 */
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

/// <summary>
/// Shares the Lang collection with the other tests that switch the interface language.
/// </summary>
[Collection("Lang")]
public class MainWindowTests
{
    /// <summary>
    /// A TextBlock with null text counts as an empty string.
    /// </summary>
    static List<string> Texts(Control root) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    [AvaloniaFact]
    public void OpensTwoPanelsAndFollowsTheLanguage()
    {
        var window = Open();
        Assert.NotNull(window.FindControl<FilePanel>("LeftPanel"));
        Assert.NotNull(window.FindControl<FilePanel>("RightPanel"));
        // After the English item the menu's phrase is English and the Russian one is gone.
        // Switching back restores it and stores "ru" in settings.
        Click(window.FindControl<MenuItem>("LangEn")!);
        Assert.Contains("to the other panel", Texts(window));
        Assert.DoesNotContain("в соседнюю панель", Texts(window));
        Click(window.FindControl<MenuItem>("LangRu")!);
        Assert.Contains("в соседнюю панель", Texts(window));
        Assert.Equal("ru", Settings.Load().Language);
        window.Close();
    }

    [AvaloniaFact]
    public void SectionsOpenAndAChoiceIsKept()
    {
        var window = Open();
        var body = window.FindControl<StackPanel>("SectionBody")!;
        foreach (string section in new[] { "SectionSettings", "SectionColors", "SectionAbout" })
        {
            Click(window.FindControl<ToggleButton>(section)!);
            // Every section fills SectionBody and makes it visible; Masks shows its own view
            // instead.
            Assert.True(body.IsEffectivelyVisible && body.Children.Count > 0, section);
        }
        Click(window.FindControl<ToggleButton>("SectionMasks")!);
        Assert.True(window.FindControl<MasksView>("Masks")!.IsVisible);

        Click(window.FindControl<ToggleButton>("SectionSettings")!);
        // "В БАЙТАХ" sets ExactSizes and "КОРОТКО" clears it, and each is written to settings at
        // once.
        var exact = body.GetLogicalDescendants().OfType<ToggleButton>().First(b => b.Content as string == "В БАЙТАХ");
        Click(exact);
        Assert.True(Settings.Load().ExactSizes);
        Click(body.GetLogicalDescendants().OfType<ToggleButton>().First(b => b.Content as string == "КОРОТКО"));
        Assert.False(Settings.Load().ExactSizes);

        // Escape comes before F1; then the help text mentioning Ctrl+B shows in SectionBody.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        window.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(Texts(body), t => t.Contains("Ctrl+B"));
        window.Close();
    }

    [AvaloniaFact]
    public void MinimisesToTheTrayAndComesBack()
    {
        // MinimizeToTray is set on the live settings before the window opens and cleared in
        // finally.
        var settings = Startup.Take().Settings;
        settings.MinimizeToTray = true;
        try
        {
            var window = Open();
            // With the tray option, minimising hides the window and Reveal shows it again.
            window.WindowState = WindowState.Minimized;
            Dispatcher.UIThread.RunJobs();
            Assert.False(window.IsVisible);
            window.Reveal();
            Assert.True(window.IsVisible);
            window.Close();
        }
        finally { settings.MinimizeToTray = false; }
    }
}
