/*
 * Lets the user pick a font family from one of two downloadable catalogues, narrowed by a
 * substring search. The user downloads the family, registers its files through App.AddWebFont and
 * hands the first readable one to the choose callback before closing. Each catalogue is read once
 * and cached per source. _busy marks a running download, blocking a second download and keeping
 * progress text from being overwritten. Closing the window cancels _cts, which ends any pending
 * catalogue read, size lookup or download.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrivaVo.Core;
using ViewLang = PrivaVo.Core.Lang;

namespace PrivaVo.Views;

// Загрузка шрифта из сети. Два источника: Google Fonts и Nerd Fonts.
public sealed class WebFontsWindow : Window
{
    /// <summary>
    /// The two toggles act as a radio pair; their click handlers set both states explicitly.
    /// </summary>
    private readonly ToggleButton _google = new() { Content = "GOOGLE FONTS", Classes = { "switch" }, IsChecked = true };
    private readonly ToggleButton _nerd = new() { Content = "NERD FONTS", Classes = { "switch" } };
    private readonly TextBox _search = new() { Width = 460 };
    private readonly ListBox _list = new() { Height = 380, Width = 460 };
    private readonly TextBlock _status = new() { Classes = { "note" }, TextWrapping = TextWrapping.Wrap, Width = 460 };
    private readonly Button _fetch = new() { Classes = { "run" } };
    private readonly Action<string> _choose;
    /// <summary>
    /// One source for the window's lifetime, cancelled on Closed and never reset; the handlers
    /// swallow the resulting OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// An empty list means not yet loaded, so a failed read leaves it empty and the next switch
    /// tries again.
    /// </summary>
    private List<WebFont> _googleList = [];
    private List<WebFont> _nerdList = [];
    /// <summary>
    /// True only while Fetch runs; Describe and Refill check it before writing status text.
    /// </summary>
    private bool _busy;

    public WebFontsWindow(WindowIcon? icon, Action<string> choose)
    {
        _choose = choose;
        Title = ViewLang.T("Шрифты из сети");
        Icon = icon;
        Width = 520;
        Height = 640;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("AppBg");
        _search.PlaceholderText = ViewLang.T("найти семейство");
        _fetch.Content = ViewLang.T("СКАЧАТЬ И ВЫБРАТЬ");
        ToolTip.SetTip(_google, ViewLang.T("Каталог Google Fonts: обычное, жирное и курсивы, файлы TTF по несколько сотен КБ."));
        ToolTip.SetTip(_nerd, ViewLang.T("Nerd Fonts: шрифты для кода со значками. Архив семейства большой (до сотни МБ и больше), из него берутся четыре начертания."));
        _list.ItemTemplate = new FuncDataTemplate<WebFont>((font, _) =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new TextBlock { Text = font?.Name ?? "" });
            row.Children.Add(new TextBlock { Text = font?.Hint ?? "", Classes = { "note" }, VerticalAlignment = VerticalAlignment.Center });
            return row;
        });

        // Setting IsChecked back to true undoes the toggle a click on the already-pressed button
        // would make, so one source always stays selected.
        _google.Click += delegate { _google.IsChecked = true; _nerd.IsChecked = false; _ = LoadGoogle(); };
        // Each list is fetched lazily (Google again after a failed read); later switches reuse the cached list.
        _nerd.Click += delegate { _nerd.IsChecked = true; _google.IsChecked = false; _ = LoadNerd(); };
        _search.TextChanged += delegate { Refill(); };
        // Down arrow moves focus from the search box into the list for keyboard selection.
        _search.KeyDown += delegate(object? _, KeyEventArgs e) { if (e.Key == Key.Down) { _list.Focus(); e.Handled = true; } };
        _list.SelectionChanged += delegate { _ = Describe(); };
        _list.DoubleTapped += delegate { _ = Fetch(); };
        _fetch.Click += delegate { _ = Fetch(); };
        KeyDown += delegate(object? _, KeyEventArgs e) { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        Closed += delegate { _cts.Cancel(); };

        Content = new StackPanel
        {
            Margin = new Thickness(22, 18),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = ViewLang.T("ШРИФТЫ ИЗ СЕТИ"), Classes = { "caption" } },
                new StackPanel { Orientation = Orientation.Horizontal, Children = { _google, _nerd } },
                _search,
                _list,
                _status,
                new StackPanel { Orientation = Orientation.Horizontal, Children = { _fetch } },
                new TextBlock { Text = ViewLang.T("Шрифт скачивается в config\\history\\fonts и читается самой программой: в Windows ничего не устанавливается. Лицензии — SIL OFL и подобные, свободные."), Classes = { "note" }, TextWrapping = TextWrapping.Wrap, Width = 460 }
            }
        };
        // Google is the default source, so its catalogue loads as soon as the window opens; a read
        // cancelled by closing ends in the discarded task, as with the Nerd switch.
        Opened += delegate { _search.Focus(); _ = LoadGoogle(); };
    }

    private async Task LoadGoogle()
    {
        // A cached catalogue is only re-filtered; no network read happens.
        if (_googleList.Count > 0) { Refill(); return; }
        _status.Text = ViewLang.T("читаю каталог Google Fonts…");
        try { _googleList = await WebFonts.Google(_cts.Token); Refill(); }
        catch (Exception e) when (e is not OperationCanceledException) { _status.Text = ViewLang.F("каталог не получен: {0}", e.Message); }
    }

    private async Task LoadNerd()
    {
        if (_nerdList.Count > 0) { Refill(); return; }
        // Clears the rows of the other source while the Nerd list is still loading.
        _list.ItemsSource = null;
        _status.Text = ViewLang.T("читаю список Nerd Fonts…");
        try { _nerdList = await WebFonts.Nerd(_cts.Token); Refill(); }
        catch (Exception e) when (e is not OperationCanceledException) { _status.Text = ViewLang.F("список не получен: {0}", e.Message); }
    }

    // Источник и строка поиска; поиск — простой подстрочный, без учёта регистра.
    private void Refill()
    {
        // Reads the toggle state, so it gives the right source only after the click handlers have
        // set IsChecked.
        var shown = _nerd.IsChecked == true ? _nerdList : _googleList;
        var query = (_search.Text ?? "").Trim();
        // An empty query returns the cached list itself; a query of " mono " trims to "mono" and
        // keeps any family whose name contains "Mono" in any case.
        var rows = query.Length == 0 ? shown : shown.Where(f => f.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        _list.ItemsSource = rows;
        if (!_busy) _status.Text = ViewLang.F("семейств: {0}", rows.Count);
    }

    private async Task Describe()
    {
        // Size lookups run only for Nerd entries and are skipped while a download is running.
        if (_busy || _list.SelectedItem is not WebFont font || !font.Nerd) return;
        _status.Text = ViewLang.F("{0}: узнаю размер архива…", font.Name);
        try
        {
            var size = await WebFonts.NerdSize(font.Key, _cts.Token);
            // The selection may have changed or a download may have started during the await; a
            // stale result is then dropped. A size of zero shows just the family name.
            if (_list.SelectedItem == font && !_busy)
                _status.Text = size > 0
                    ? ViewLang.F("{0}: архив {1}, из него возьмутся четыре начертания", font.Name, Format.Size(size))
                    : font.Name;
        }
        catch (Exception e) when (e is not OperationCanceledException) { _status.Text = e.Message; }
    }

    private async Task Fetch()
    {
        // While busy, the call returns silently; with nothing selected, it asks the user to pick a
        // family.
        if (_busy || _list.SelectedItem is not WebFont font) { if (!_busy) _status.Text = ViewLang.T("выберите семейство в списке"); return; }
        _busy = true;
        _fetch.IsEnabled = false;
        try
        {
            _status.Text = ViewLang.F("скачиваю {0}…", font.Name);
            // The Nerd download runs on the thread pool, and its progress callback posts status
            // updates back to the UI thread; a total of zero shows only the bytes received. The
            // Google fetch is awaited directly.
            var files = font.Nerd
                ? await Task.Run(() => WebFonts.FetchNerd(font.Key, (done, total) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    _status.Text = total > 0 ? ViewLang.F("скачиваю {0}: {1} из {2}", font.Name, Format.Size(done), Format.Size(total))
                                             : ViewLang.F("скачиваю {0}: {1}", font.Name, Format.Size(done))), _cts.Token))
                : await WebFonts.FetchGoogle(font.Key, _cts.Token);
            // ToList makes App.AddWebFont run on every downloaded file, since FirstOrDefault alone
            // would stop at the first readable one.
            var first = files.Select(App.AddWebFont).ToList().FirstOrDefault(f => f is not null);
            if (first is null) { _status.Text = ViewLang.F("{0}: файлы скачаны, но не читаются как шрифт", font.Name); return; }
            _choose(first);
            Close();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _status.Text = ViewLang.F("не скачалось: {0}", e.Message); }
        finally { _busy = false; _fetch.IsEnabled = true; }
    }
}
