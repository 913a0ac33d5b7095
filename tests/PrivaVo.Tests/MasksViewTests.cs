/*
 * Drives the masks section on its own in a window. It checks that a group chip fills the shared
 * mask text and include list in settings, and that hiding the section records the choice in
 * MaskCache, from where its chip restores it. It also checks that pinning a group from the chip's
 * menu lists it first. Five stored files are handed to KeptFiles, and the language is set to
 * Russian for the titles.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PrivaVo.Core;
using PrivaVo.Views;
using Xunit;

using static PrivaVo.Tests.Ui;

namespace PrivaVo.Tests;

[Collection("Lang")]
public class MasksViewTests
{
    /// <summary>
    /// Chips are ToggleButtons whose content is a TextBlock, so they are found by that text.
    /// </summary>
    static ToggleButton Chip(Control root, string text) => root.GetLogicalDescendants().OfType<ToggleButton>()
        .First(b => (b.Content as TextBlock)?.Text == text);

    [AvaloniaFact]
    public void GroupsFillTheFieldAndGoToHistoryAndPins()
    {
        using var kept = new KeptFiles(Settings.FilePath, Path.Combine(Paths.History, "session.json"),
            Path.Combine(Paths.History, "library.json"), Path.Combine(Paths.History, "mask_cache.json"),
            Path.Combine(Paths.History, "profile_extension_pins.json"));
        Lang.Set("ru");
        var library = MaskLibrary.Load();
        var settings = Settings.Load();
        var group = library.Families[0].Groups[0];
        // The view is built while hidden, then shown; the later asserts rely on showing and hiding
        // it.
        var view = new MasksView { IsVisible = false };
        var window = new Window { Content = view };
        window.Show();
        view.Init(library, settings, new RowPalette());
        view.BuildAhead();
        view.IsVisible = true;

        // A group click puts its masks into the field the panels take as «НАБОР ИЗ MASKS».
        Click(Chip(view, group.Title));
        Assert.Equal(MaskText.ToText(group.Masks), Settings.Load().MaskText);
        // The live settings object gets the group token as its include list.
        Assert.Equal(["@group:" + group.Id], settings.Include);

        // Closing the section keeps the choice in the history; taking it back restores the field.
        view.IsVisible = false;
        Assert.Equal(["@group:" + group.Id], MaskCache.Selections().Single().Include);
        // ResetAll empties the stored mask text. The history chip then brings back the group's
        // masks.
        view.ResetAll();
        Assert.Equal("", Settings.Load().MaskText);
        view.IsVisible = true;
        Dispatcher.UIThread.RunJobs();
        Click(Chip(view, MaskCache.SelectionLabel(["@group:" + group.Id], [], _ => group.Title)));
        Assert.Equal(MaskText.ToText(group.Masks), settings.MaskText);

        // Pinned from the chip's menu, the group shows first, under ЗАКРЕПЛЁННОЕ.
        var pin = ((IEnumerable<MenuItem>)Chip(view, group.Title).ContextMenu!.ItemsSource!).First(m => (string)m.Header! == "Закрепить");
        Click(pin);
        Assert.Contains("group:" + group.Id, library.Pins);
        var texts = view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // The pinned entry, prefixed with a star, comes before the ГРУППЫ heading.
        Assert.True(texts.IndexOf("★ " + group.Title) < texts.IndexOf(Lang.T("ГРУППЫ")));
        window.Close();
    }
}
