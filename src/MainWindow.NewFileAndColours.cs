using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

/// <summary>Новый файл, цвета строк, шрифт из сети и оконная процедура Windows.</summary>
public partial class MainWindow
{
    /// <summary>Создаёт файл из всплывашки Shift+F4: выбранное расширение и «открыть в редакторе» запоминаются.</summary>
    void CreateNewFile(FilePanel panel, string folder, TextBox name, List<ToggleButton> chips, ToggleButton open, Flyout flyout)
    {
        string ext = chips.FirstOrDefault(c => c.IsChecked == true)?.Content as string ?? "";
        var (path, error) = NewFile.Create(folder, name.Text ?? "", ext);
        if (path is null) { Say(error ?? ""); return; }
        _settings.NewFileExt = ext;
        _settings.NewFileOpen = open.IsChecked == true;
        _settings.Save();
        flyout.Hide();
        panel.ReloadNow(Path.GetFileName(path));
        Say(Lang.F("создан {0}", Path.GetFileName(path)));
        if (_settings.NewFileOpen) EditPath(path);
    }

    /// <summary>Цвет обычных строк: в настройки темы, перекрасить, сохранить.</summary>
    void SetPlainBrush(IBrush brush) => KeepRowColour("@plain", brush);

    /// <summary>Цвет строк правила палитры (по его заголовку).</summary>
    void SetRuleBrush(string title, IBrush brush) => KeepRowColour("rule:" + title, brush);

    void KeepRowColour(string key, IBrush brush)
    {
        if (brush is ISolidColorBrush solid) Overrides(ThemeKey)[key] = "#" + ColourButton.Hex(solid.Color);
        RepaintRows();
        _settings.Save();
    }

    /// <summary>Окно шрифтов из сети; скачанное семейство становится выбранным.</summary>
    async Task DownloadFamily(Action<string> setFamily)
    {
        var window = new WebFontsWindow(base.Icon, family => { setFamily(family); RefillSettings(); });
        await window.ShowDialog(this);
    }

    /// <summary>Сообщения окна Windows: меню Проводника получает свои.</summary>
    nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam, ref bool handled)
    {
        handled = ShellMenu.HandleMessage(msg, wParam, lParam, out var result);
        return result;
    }
}

public static class ToggleButtonExtensions
{
    /// <summary>Донастроить кнопку прямо в выражении, где она создаётся.</summary>
    public static ToggleButton With(this ToggleButton button, Action<ToggleButton> action)
    {
        action(button);
        return button;
    }
}
