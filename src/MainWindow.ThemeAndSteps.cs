/*
 * Handles the theme menu and the row-density and font-size steps, pushing each change to App, both
 * panels and the checked state of the matching controls, then saving settings. SetTheme rebuilds
 * the palette and, when the colors section is open, reopens it so its chips match the new theme.
 */
using System;
using PrivaVo.Core;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace PrivaVo;

public partial class MainWindow
{
    void OpenThemeMenu()
    {
        var items = new System.Collections.Generic.List<object>();
        foreach (var (theme, name) in new[] { ("vault", Lang.T("Briterel Vault Dark — по умолчанию")), ("dark", "Briterel Dark"), ("codedark", "Briterel Code Dark"), ("light", "Briterel Light") })
        {
            var item = new MenuItem { Header = name, ToggleType = MenuItemToggleType.Radio, GroupName = "theme", IsChecked = _settings.Theme == theme };
            item.Click += (_, _) => SetTheme(theme);
            items.Add(item);
        }
        // The button stays checked while the menu is open; the Closed handler clears it.
        ThemeButton.IsChecked = true;
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight, ItemsSource = items };
        menu.Closed += (_, _) => ThemeButton.IsChecked = false;
        menu.ShowAt(ThemeButton);
    }
    void SetTheme(string theme)
    {
        // Any name other than the three listed falls back to "vault".
        _settings.Theme = theme is "light" or "codedark" or "dark" ? theme : "vault";
        ApplyThemeVariant();
        App.SetZebra(_settings.Zebra, ThemeKey);
        var palette = LoadPalette();
        LeftPanel.SetPalette(palette);
        RightPanel.SetPalette(palette);
        _palette = palette;
        // The masks view gets the palette only if it has been built.
        if (_masksReady) Masks.SetPalette(palette);
        _settings.Save();
        if (_section == "colors") // the chip colors belong to the theme too
        {
            // The section is cleared first because ToggleSection closes a section that is already
            // open; clearing it makes the call rebuild the colors view.
            _section = "";
            ToggleSection("colors");
        }
    }
    void SetRowStep(int step)
    {
        // Density is clamped to -1..1; a step of 2 is stored as 1, so only RowsLoose ends up
        // checked.
        _settings.RowDensity = Math.Clamp(step, -1, 1);
        App.SetRowHeight(_settings.FontStep, _settings.RowDensity);
        RowsDense.IsChecked = _settings.RowDensity < 0;
        RowsNormal.IsChecked = _settings.RowDensity == 0;
        RowsLoose.IsChecked = _settings.RowDensity > 0;
        _settings.Save();
    }
    void SetFontStep(int step)
    {
        _settings.FontStep = Math.Clamp(step, -1, 1);
        App.SetFontStep(_settings.FontStep);
        // Row height depends on both font step and density, so it is recalculated here too.
        App.SetRowHeight(_settings.FontStep, _settings.RowDensity);
        LeftPanel.SetFontStep(_settings.FontStep);
        RightPanel.SetFontStep(_settings.FontStep);
        FontSmaller.IsChecked = _settings.FontStep < 0;
        FontNormal.IsChecked = _settings.FontStep == 0;
        FontLarger.IsChecked = _settings.FontStep > 0;
        _settings.Save();
    }
}
