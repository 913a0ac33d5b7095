/*
 * Builds the settings section of the main window out of small UI helpers and wires the actions
 * behind it. Most helpers append controls through Add, which targets either SectionBody or the
 * sub-card currently held in _into. Columns and Below clear _into and add a fresh container. Open
 * sets _into, so later Add calls fill that bordered group until the next Columns or Below. Option
 * rows pass the chosen value to a callback, push tab settings to both panels, save the settings
 * and rebuild the section. Other methods run a repeating background update check, toggle hidden
 * files, set copy-engine control states and export or import the mask library through file
 * pickers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

public partial class MainWindow : Window, IReveal
{
    // часовая выдержка уже была: следующая проверка — через четверть часа.
    void AskAgainLater() => (_askAgain ??= new(TimeSpan.FromMinutes(15),
        Avalonia.Threading.DispatcherPriority.Background, async (_, _) =>
        {
            // The timer is created once through ??= and restarted on later calls. Each
            // Background-priority tick rechecks updates and refreshes the update dots.
            var again = await PrivaVo.Core.Updates.CheckAsync(false);
            ShowUpdateDots(again);
            // All returns true on an empty result, so an empty check also stops the timer.
            if (again.All(i => i.Latest != null)) _askAgain?.Stop();   // всё свежее — больше не проверяем.
        })).Start();


    // ---- Общее ----
    void Head(string text) => SectionBody.Children.Add(new TextBlock
        { Text = text, FontWeight = FontWeight.SemiBold, FontSize = 16, Margin = new(0, 0, 0, 8) });
    /// <summary>
    /// Controls go into the open sub-card when one is set, otherwise into SectionBody. Head writes
    /// straight to SectionBody and ignores _into.
    /// </summary>
    void Add(Control control) => (_into ?? SectionBody).Children.Add(control);

    // Две колонки внутри раздела.
    (StackPanel Left, StackPanel Right) Columns()
    {
        // "*,16,*" makes two equal columns with a 16-pixel gap between them. The left stack stays
        // in column 0 by default, and the right stack is moved to column 2.
        var grid = new Grid { ColumnDefinitions = new("*,16,*") };
        var left = new StackPanel { Spacing = 10 };
        var right = new StackPanel { Spacing = 10 };
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        // Clearing _into closes any sub-card opened under earlier columns. Without it, the next
        // Add would land inside that old group.
        _into = null;
        SectionBody.Children.Add(grid);
        return (left, right);
    }

    // Всё, что ниже колонок, растекается на ширину раздела.
    StackPanel Below()
    {
        var stack = new StackPanel { Margin = new(0, 10, 0, 0) };
        // Closes any open sub-card for the same reason as in Columns.
        _into = null;
        SectionBody.Children.Add(stack);
        return stack;
    }

    // Под этим заголовком — группа полей в собственной рамке, как .subcard.
    void Open(Panel column, string title)
    {
        var stack = new StackPanel { Spacing = 2 };
        // The title sits inside the border as the first child, above the settings added later.
        stack.Children.Add(new TextBlock { Text = title, Classes = { "caption" }, Margin = new(0, 0, 0, 4) });
        column.Children.Add(new Border { Classes = { "subcard" }, Child = stack });
        // _into stays set until Columns or Below clears it or another Open replaces it.
        _into = stack;                                      // настройки дальше ложатся внутрь
    }

    void Sub(string text) => Add(new TextBlock { Text = text, Classes = { "caption" }, Margin = new(0, 12, 0, 2) });

    void Note(string text) => Add(new TextBlock { Text = text, Classes = { "note" } });

    void Line(string text) => Add(new TextBlock
        { Text = text, TextWrapping = TextWrapping.Wrap });

    /// <summary>
    /// keyWidth is joined into the column string, so the default 220 gives "220,*". The key gets a
    /// fixed width and the selectable value takes the rest of the row.
    /// </summary>
    void Pair(string key, string value, int keyWidth = 220) => Add(new Grid
    {
        ColumnDefinitions = new ColumnDefinitions(keyWidth + ",*"),
        Children =
        {
            new TextBlock { Text = key, Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Top,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new(0, 0, 10, 0) },
            new SelectableTextBlock { Text = value, TextWrapping = TextWrapping.Wrap, [Grid.ColumnProperty] = 1 },
        },
    });

    /// <summary>
    /// The file name is appended to the avares asset path, so the image must be embedded under
    /// Assets/brand.
    /// </summary>
    static Bitmap Brand(string file)
        => new(Avalonia.Platform.AssetLoader.Open(new Uri("avares://PrivaVo/Assets/brand/" + file)));

    // Масштабированная картинка рисуется с высоким качеством интерполяции.
    static Image Sharp(Image image)
    {
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    Button Link(string domain)
    {
        var link = new Button { Content = domain, Classes = { "crumb", "link" }, Padding = new(0, 1), Margin = new(0, 0, 16, 0) };
        link.Click += (_, _) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://" + domain) { UseShellExecute = true }); }
            catch { }
        };
        return link;
    }

    // Подпись + кнопки-переключатели в строку. Подпись слева держит ширину, кнопки
    // сами переносятся — длинных названий они не боятся.
    void TabOptionRow(string caption, (string Text, object? Value)[] choices, object? current,
        Action<object?> choose, string tip)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6,
            Margin = new(0, 2, 0, 4) };
        var label = new TextBlock { Text = Lang.T(caption), Classes = { "note" },
            VerticalAlignment = VerticalAlignment.Center, MinWidth = 100, Margin = new(0, 0, 6, 3) };
        ToolTip.SetTip(label, Lang.T(tip));
        row.Children.Add(label);

        foreach (var (text, value) in choices)
        {
            var button = new ToggleButton { Content = Lang.T(text), Classes = { "switch" },
                IsChecked = Equals(value, current) };
            ToolTip.SetTip(button, Lang.T(tip));
            button.Click += (_, _) =>
            {
                // The callback stores the choice first, because the following lines read the
                // updated _settings values.
                choose(value);
                // The three tab options are copied into FilePanel before both panels reapply them.
                FilePanel.TabMaxWidth = _settings.TabMaxWidth;
                FilePanel.TabScroll = _settings.TabScroll;
                FilePanel.TabMenu = _settings.TabMenu;
                LeftPanel.ApplyTabOptions();
                RightPanel.ApplyTabOptions();
                _settings.Save();
                // Rebuilding the section resets every toggle's IsChecked from the saved value.
                // Without it, clicking would only flip the pressed button, and the old choice
                // would stay lit.
                RefillSettings();                           // таблица показывает выбор
            };
            row.Children.Add(button);
        }
        Add(row);
    }

    // Скрытые файлы на обеих панелях сразу: вкладки не должны расходиться.
    void ToggleHidden()
    {
        // The chained assignment flips Listing.ShowHidden and stores the same new value in the
        // settings.
        Listing.ShowHidden = _settings.ShowHidden = !Listing.ShowHidden;
        _settings.Save();
        HiddenButton.IsChecked = Listing.ShowHidden;
        // Both panels reload, so their listings match the new flag.
        foreach (var panel in new[] { LeftPanel, RightPanel }) panel.ReloadNow(null);
        Say(Listing.ShowHidden ? "скрытые и системные файлы показаны"
                                : "скрытые и системные файлы спрятаны");
    }

    void UpdateDirectBox()
    {
        // The thread count can be edited only in multi-thread mode. When off, it is dimmed to 0.4
        // opacity as well as disabled.
        ThreadsSpin.IsEnabled = Ops.MultiThread;
        ThreadsSpin.Opacity = Ops.MultiThread ? 1.0 : 0.4;
        var mtTip = Lang.T("Многопоточное копирование, число рядом — сколько потоков, от 1 до 128: у robocopy ключ /MT, у rclone — сколько файлов идёт одновременно " +
            "(--transfers; BISYNC тоже). Выигрывает на тысячах мелких файлов, на " +
            "SSD и в сети. Крупные файлы между жёсткими дисками быстрее копируются без него: головки не " +
            "прыгают между файлами. Снято — один поток.");
        ToolTip.SetTip(ThreadsBox, mtTip);
        ToolTip.SetTip(ThreadsSpin, mtTip);
        // The direct-write box is enabled only for robocopy. Its tooltip switches between
        // explaining the mode and saying it does not apply.
        DirectBox.IsEnabled = Ops.UseRobocopy;
        ToolTip.SetTip(DirectBox, Lang.T(Ops.UseRobocopy
            ? "Без файлового кэша Windows: robocopy пишет, минуя оперативную память (ключ /J), и данные не копятся в ней гигабайтами. Часто полезно для " +
              "крупных файлов и медленных носителей; скорость зависит от носителя и состава данных, на тысячах мелких файлов бывает ниже. Кэш самого устройства " +
              "остаётся: безопасное извлечение по-прежнему нужно."
            : "Только для движка robocopy: у rclone такого режима записи нет. Движок — SETTINGS · ДВИЖОК ФАЙЛОВЫХ ОПЕРАЦИЙ."));
    }

    void ApplyButtonRow()
    {
        ButtonRow.IsVisible = !_settings.HideButtonRow;
        // The "bare" class is toggled on the row when hints are hidden, independent of the row's
        // visibility.
        ButtonRow.Classes.Set("bare", _settings.HideButtonHints);
    }

    // ---- Экспорт / импорт всей библиотеки ----
    async Task ExportLibrary()
    {
        // The suggested name carries the current date in yyyyMMdd form.
        var file = await StorageProvider.SaveFilePickerAsync(new()
        {
            Title = Lang.T("Экспорт масок и сохранённого"),
            SuggestedFileName = $"privavo-library-{DateTime.Now:yyyyMMdd}.json",
            DefaultExtension = "json",
            FileTypeChoices = new[] { new FilePickerFileType("JSON") { Patterns = ["*.json"] } },
        });
        // A cancelled picker or a file without a local path returns without a message.
        if (file?.TryGetLocalPath() is not { } path) return;
        try
        {
            // A write failure is caught and reported in the status line instead of thrown.
            MaskLibrary.WriteFile(path, _library.Export());
            Say(Lang.F("экспорт: {0}", path));
        }
        catch (Exception ex) { Say(Lang.F("файл не записан: {0}", ex.Message)); }
    }

    async Task ImportLibrary()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = Lang.T("Импорт масок и сохранённого"),
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("JSON, TAB") { Patterns = ["*.json", "*.tab"] } },
        });
        // The counts are summed over all selected files for one summary line.
        int sets = 0, sessions = 0, masks = 0, selections = 0;
        foreach (var file in files)
        {
            // Files without a local path are skipped silently.
            if (file?.TryGetLocalPath() is not { } path) continue;
            // The first file that throws reports its name and error and ends the import. Files
            // imported before it stay imported, but no summary is shown.
            try
            {
                var result = _library.Import(path);
                sets += result.Sets;
                sessions += result.Snapshots;
                masks += result.Masks;
                selections += result.Selections;
            }
            catch (Exception ex) { Say(Lang.F("{0}: {1}", Path.GetFileName(path), ex.Message)); return; }
        }
        // The summary shows only when at least one file was picked. Snapshots are reported as
        // panels and come first, ahead of sets, masks and selections.
        if (files.Count > 0)
            Say(Lang.F("импорт: панелей {0}, наборов масок {1}, масок {2}, наборов расширений {3}",
                sessions, sets, masks, selections));
    }
}
