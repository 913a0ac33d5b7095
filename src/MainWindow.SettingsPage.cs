/*
 * Builds the whole settings page as a two-column grid with a full-width fonts section below it.
 * Every switch reads its lit state from _settings, Ops or the tool lookups only when the page is
 * built. Each click writes the choice to _settings (and sometimes to a live static such as
 * Ops.StampNow or Format.ExactBytes) and calls Save. It then rebuilds the page, either inline
 * through Clear, FillSettings and Lang.Walk or through RefillSettings, so that every switch in a
 * group re-reads its state. Sections are opened in a fixed order: left column, then right column,
 * then fonts, each Open followed by that section's Add and Note calls.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

public partial class MainWindow
{
    // Настройки: всё окно одной длинной страницей. Слева — движок, время копий,
    // размеры, нижний ряд кнопок, вкладки, запуск и трей; справа — архиватор,
    // инструменты, редактор и терминал, маски и сохранённое.
    private void FillSettings()
    {
        Head("SETTINGS");
        // Две колонки: левая и правая половина страницы.
        var cols = new Grid { ColumnDefinitions = new("*,16,*") };
        var left = new StackPanel { Spacing = 10 };
        var right = new StackPanel { Spacing = 10 };
        Grid.SetColumn(right, 2);
        cols.Children.Add(left);
        cols.Children.Add(right);
        // _into is set to null before the grid goes straight into SectionBody; the same reset
        // comes before the fonts panel is added, and again at the end.
        _into = null;
        SectionBody.Children.Add(cols);
        Open(left, "ДВИЖОК ФАЙЛОВЫХ ОПЕРАЦИЙ");
        var cs = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 4), ItemSpacing = 6, LineSpacing = 6 };
        // key is compared with Ops.Engine to light the current engine, and a click hands it to
        // SetEngine; this handler itself neither saves settings nor rebuilds the page.
        foreach (var (key, label, tip) in new (string, string, string)[]
        {
            ("robocopy", "ROBOCOPY", "Встроен в Windows: потоки NTFS, времена создания и изменения, атрибуты; папки в 8 потоков. Только Windows."),
            ("rclone", "RCLONE", "Один движок на всех системах; тот же, что у BISYNC и будущих облаков. Сам сверяет копию по MD5; программа ищет rclone в Tools\\rclone рядом или выше и в PATH."),
        })
        {
            var b = new ToggleButton { Content = label, IsChecked = Ops.Engine == key }.With(x => x.Classes.Add("switch"));
            ToolTip.SetTip(b, tip);
            // On other systems the robocopy switch is still shown but disabled, while rclone stays
            // clickable everywhere.
            if (key == "robocopy" && !OperatingSystem.IsWindows()) b.IsEnabled = false;
            b.Click += (_, _) => SetEngine(key);
            cs.Children.Add(b);
        }
        Add(cs);
        // The note is chosen at build time: robocopy mode names robocopy; otherwise it shows the
        // rclone path if Ops.Rclone is set, or the not-found text if it is null.
        Note(Ops.UseRobocopy
            ? "Копирование, перенос, COPY и MIRROR идут через robocopy; BISYNC всегда через rclone."
            : Ops.Rclone is { } rc ? "Все операции идут через rclone: " + rc : "rclone не найден: ни в Tools\\rclone, ни в PATH");
        Note("Проверка копий по BLAKE3 включается флажком BLAKE3 наверху окна и работает с любым движком.");
        // Время копий: как у источника (TC, robocopy) или время копирования
        // (как cp без -p). Атрибуты переносятся в обоих режимах.
        Open(left, "ВРЕМЯ КОПИЙ");
        var ct = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 4), ItemSpacing = 6, LineSpacing = 6 };
        foreach (var (now, label, tip) in new (bool, string, string)[]
        {
            (false, "КАК У ИСТОЧНИКА", "Копия получает время создания и изменения источника, как в TC и robocopy. Атрибуты переносятся."),
            (true, "ВРЕМЯ КОПИРОВАНИЯ", "Копия получает время, когда её записали, как cp без -p в Linux. Атрибуты переносятся по-прежнему."),
        })
        {
            // IsChecked is computed only here, when the page is built; a ToggleButton click flips
            // only that button, so the handler rebuilds the page to unlight the other switch of
            // the pair.
            var b = new ToggleButton { Content = label, IsChecked = _settings.StampNow == now }.With(x => x.Classes.Add("switch"));
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) =>
            {
                // The chained assignment gives the saved setting and the live Ops.StampNow the
                // same value, so the next copy uses it without a restart; Save runs before the
                // rebuild.
                _settings.StampNow = Ops.StampNow = now; _settings.Save();
                SectionBody.Children.Clear(); FillSettings();
                // Each inline rebuild is the same three steps in this order: clear SectionBody,
                // refill it, then run Lang.Walk over the new controls.
                Lang.Walk(SectionBody);
            };
            ct.Children.Add(b);
        }
        Add(ct);
        Note("Для F5 и Ctrl+V. Перенос (F6) время сохраняет всегда, как mv. COPY, MIRROR и BISYNC тоже: они решают, что копировать, сравнивая время.");
        Open(left, "РАЗМЕРЫ");
        var cz = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 4), ItemSpacing = 6, LineSpacing = 6 };
        foreach (var (exact, label, tip) in new (bool, string, string)[]
        {
            (false, "КОРОТКО", "КБ, МБ, ГБ — быстро читать."),
            (true,  "В БАЙТАХ", "Точные числа, как в строке состояния TC: несколько байт разницы между папками видны сразу — значит, другая версия."),
        })
        {
            var b = new ToggleButton { Content = label, IsChecked = _settings.ExactSizes == exact }.With(x => x.Classes.Add("switch"));
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) =>
            {
                // The setting and Format.ExactBytes get the same value; both panels then get
                // SetFontStep with the unchanged FontStep and ReloadNow(null), so their sizes are
                // redrawn in the new format.
                _settings.ExactSizes = exact; Format.ExactBytes = exact; _settings.Save();
                LeftPanel.SetFontStep(_settings.FontStep); RightPanel.SetFontStep(_settings.FontStep);
                LeftPanel.ReloadNow(null); RightPanel.ReloadNow(null);
                SectionBody.Children.Clear(); FillSettings();
                Lang.Walk(SectionBody);
            };
            cz.Children.Add(b);
        }
        Add(cz);
        Note("Колонка размера, итоги отмеченного и свободное место в строке состояния панели.");
        // Нижний ряд кнопок панели: его можно убрать целиком, а можно оставить
        // ряд, но без второй строки. Одна настройка на обе панели.
        Open(left, "НИЖНИЙ РЯД КНОПОК");
        var rb = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 4), ItemSpacing = 6, LineSpacing = 6 };
        rb.Children.Add(new TextBlock { Text = Lang.T("Показывать"), Classes = { "note" },
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 3) });
        // Each row carries a getter and a setter over an inverted Hide flag, so lit means shown.
        // Example: HideButtonRow = true makes on() return false; a click lights the switch, and
        // set(true) stores HideButtonRow = false.
        foreach (var (label, tip, on, set) in new (string, string, Func<bool>, Action<bool>)[]
        {
            ("ВЕСЬ РЯД", "Нижний ряд кнопок целиком. Погасить — для самураев: остаются клавиши F2–F12, Alt+F5, Alt+F9, Shift+Del; подсказки по ним — в строке над рядом и в F1.",
                () => !_settings.HideButtonRow, v => _settings.HideButtonRow = !v),
            ("ПОДПИСИ", "Мелкая вторая строка на кнопках ряда. Без неё остаются клавиша и действие, ряд ниже.",
                () => !_settings.HideButtonHints, v => _settings.HideButtonHints = !v),
        })
        {
            var b = new ToggleButton { Content = label, IsChecked = on(), Classes = { "switch" } };
            ToolTip.SetTip(b, tip);
            // The hints switch is disabled while the whole row is hidden, and the test is the
            // label string itself; the rebuild after a ВЕСЬ РЯД click is what enables or disables
            // it again.
            if (label != "ВЕСЬ РЯД" && _settings.HideButtonRow) b.IsEnabled = false;
            // By the time Click is raised the ToggleButton has already flipped IsChecked, so
            // b.IsChecked == true is the new state; == true also turns a null value into false.
            b.Click += (_, _) =>
            {
                set(b.IsChecked == true); _settings.Save();
                ApplyButtonRow();                       // ряд прямо здесь, без перезахода
                SectionBody.Children.Clear(); FillSettings();   // подписи зависят от обоих
                Lang.Walk(SectionBody);
            };
            rb.Children.Add(b);
        }
        Add(rb);
        Note("Горит — видно на экране. Каждая кнопка ряда — это клавиша: спрятанная кнопка клавишу не отключает.");

        // Вкладки: ширина, перенос в новую строку или прокрутка, действие правой кнопки.
        Open(left, "ВКЛАДКИ");
        // Each option pairs a label with a boxed value, and the setter unboxes it with (double)v.
        // Every width must therefore be a double literal such as 120.0, because a boxed int 120
        // would throw InvalidCastException; 0.0 is the БЕЗ ПРЕДЕЛА choice.
        TabOptionRow("Ширина", new (string, object)[] { ("БЕЗ ПРЕДЕЛА", 0.0), ("120", 120.0), ("160", 160.0), ("220", 220.0) },
            _settings.TabMaxWidth, v => _settings.TabMaxWidth = (double)v,
            "Самая широкая вкладка; длинная подпись кончается многоточием, полный путь — в подсказке.");
        // The same unboxing rule applies here with (bool)v: false means wrapping onto new lines,
        // and true means a single scrolled line.
        TabOptionRow("Лента", new (string, object)[] { ("ПЕРЕНОС", false), ("ПРОКРУТКА", true) },
            _settings.TabScroll, v => _settings.TabScroll = (bool)v,
            "ПЕРЕНОС — вкладки переходят на новые строки. ПРОКРУТКА — одна строка, листается колесом мыши, + всегда справа.");
        TabOptionRow("Правая кнопка", new (string, object)[] { ("ЗАКРЕПИТЬ", false), ("МЕНЮ", true) },
            _settings.TabMenu, v => _settings.TabMenu = (bool)v,
            "ЗАКРЕПИТЬ — сразу закрепляет вкладку. МЕНЮ — закрепить или переименовать: меняется подпись вкладки, папка на диске не трогается.");
        // Запуск и трей.
        Open(left, "ЗАПУСК И ТРЕЙ");
        var ts = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 4), ItemSpacing = 6, LineSpacing = 6 };
        foreach (var (label, tip, on, set) in new (string, string, Func<bool>, Action<bool>)[]
        {
            ("ЛОГО ПРИ ЗАПУСКЕ", "Знак Briterel посреди экрана, пока программа запускается: видно, что щелчок принят. Гаснет, когда окно готово.",
                () => _settings.Splash, v => _settings.Splash = v),
            ("СВОРАЧИВАТЬ В ТРЕЙ", "Свёрнутое окно уходит с панели задач в трей; щелчок по значку возвращает его. Пока включено, значок стоит в трее.",
                () => _settings.MinimizeToTray, v => _settings.MinimizeToTray = v),
            ("ЗАПУСК В ТРЕЕ", "Программа запускается тихо, без лого и окна: значок в трее. Щелчок по значку или ещё один запуск программы открывает окно сразу.",
                () => _settings.StartInTray, v => _settings.StartInTray = v),
        })
        {
            var b = new ToggleButton { Content = label, IsChecked = on(), Classes = { "switch" } };
            ToolTip.SetTip(b, tip);
            // UpdateTray runs right after Save, so the tray icon follows the new flags at once,
            // before RefillSettings redraws the switches.
            b.Click += (_, _) => { set(b.IsChecked == true); _settings.Save(); UpdateTray(); RefillSettings(); };
            ts.Children.Add(b);
        }
        // ProcessPath can be null; "" turns that case into a disabled autostart button through
        // program.Length > 0.
        var program = Environment.ProcessPath ?? "";
        // IsOn is queried even off Windows, where the button is disabled anyway. IsOn and Set
        // receive the same Run key path, and the two strings must stay identical.
        var autostart = new ToggleButton
        {
            Content = "АВТОЗАГРУЗКА",
            IsChecked = Autostart.IsOn(program, "Software\\Microsoft\\Windows\\CurrentVersion\\Run"),
            IsEnabled = OperatingSystem.IsWindows() && program.Length > 0,
            Classes = { "switch" },
        };
        ToolTip.SetTip(autostart,
            "Программа запускается вместе с Windows — сразу в трей, без окна. Запись делается для текущего пользователя, права администратора не нужны; её видно в Диспетчере задач · Автозагрузка.");
        autostart.Click += (_, _) =>
        {
            // Ошибка — только сообщение: кнопка встаёт в подлинное состояние.
            var error = Autostart.Set(autostart.IsChecked == true, program, "Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            if (error is not null) Say(Lang.F("автозагрузка не изменена: {0}", error));
            RefillSettings();
        };
        ts.Children.Add(autostart);
        Add(ts);
        Note("Горит — включено. Из трея окно открывается сразу: программа уже запущена.");
        // Инструменты: какие программы есть на этой машине.
        Open(right, "АРХИВАТОР");
        Add(ArchiverBadges());
        Open(right, "ИНСТРУМЕНТЫ");
        Add(ToolRows());
        // Чем F4 открывает файл и Ctrl+Enter — терминал — задаётся здесь.
        Open(right, "РЕДАКТОР И ТЕРМИНАЛ");
        var ce = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 4), ItemSpacing = 6, LineSpacing = 6 };
        ce.Children.Add(new TextBlock { Text = Lang.T("F4"), Classes = { "note" },
            VerticalAlignment = VerticalAlignment.Center, MinWidth = 40, Margin = new(0, 0, 6, 3) });
        var cur = _settings.Editor;
        // A custom editor counts only if the setting is non-empty, is not one of the two built-in
        // keys, and the file still exists; a deleted custom exe falls through to the switch below.
        bool own = cur is { Length: > 0 } && cur is not ("notepad" or "micro") && File.Exists(cur);
        // Example: Editor = "micro" with Editors.Micro null takes the default arm. That gives ""
        // (EDIT) if Edit was found, or "notepad" if neither was; an empty setting resolves the
        // same way.
        var active = own ? "own" : _settings.Editor switch
        {
            "notepad" => "notepad",
            "micro" when Editors.Micro is not null => "micro",
            _ => Editors.Edit is null ? "notepad" : "",
        };
        // key is the value stored in _settings.Editor, and EDIT stores "". Notepad's path is the
        // constant notepad.exe and never null, so its switch is always enabled.
        foreach (var (key, label, path, tip) in new (string, string, string?, string)[]
        {
            ("", "EDIT", Editors.Edit, "Microsoft Edit — простой консольный редактор, лицензия MIT. Открывается в своём окне терминала."),
            ("micro", "MICRO", Editors.Micro, "micro — консольный редактор с подсветкой синтаксиса и привычными Ctrl+S, Ctrl+Z, Ctrl+C, лицензия MIT. Открывается в своём окне терминала."),
            ("notepad", "БЛОКНОТ", "notepad.exe", "Блокнот Windows: есть всегда."),
        })
        {
            var b = new ToggleButton { Content = Lang.T(label), IsChecked = active == key }.With(x => x.Classes.Add("switch"));
            b.IsEnabled = path is not null;
            // The conditional covers the whole concatenation: a missing tool shows only the
            // not-found text, a found one shows its tip and its path on a new line, and notepad
            // shows just its tip.
            ToolTip.SetTip(b, path is null ? Lang.T("Не найден ни в Tools, ни в PATH.") : Lang.T(tip)
                + (key == "notepad" ? "" : "\n" + path));
            b.Click += (_, _) =>
            {
                _settings.Editor = key; _settings.Save();
                RefillSettings();
            };
            ce.Children.Add(b);
        }
        // «СВОЙ…»: Notepad++, VS Code, Sublime Text — всё, что умеет принять
        // путь к файлу и открыться.
        var mine = new ToggleButton
        {
            Content = own ? Path.GetFileNameWithoutExtension(_settings.Editor).ToUpperInvariant() : Lang.T("СВОЙ…"),
            IsChecked = own,
        }.With(x => x.Classes.Add("switch"));
        ToolTip.SetTip(mine, own
            ? _settings.Editor + "\n" + Lang.T("Щелчок — выбрать другую программу.")
            : Lang.T("Выбрать программу-редактор: Notepad++, VS Code, Sublime…"));
        mine.Click += async (_, _) =>
        {
            // The click has already flipped the toggle; resetting it to own keeps it looking
            // unchanged until a program is actually picked and the page is rebuilt from the new
            // setting.
            mine.IsChecked = own;
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = Lang.T("Редактор для F4"),
                AllowMultiple = false,
                FileTypeFilter = [new(Lang.T("Программы")) { Patterns = ["*.exe"] }],
            });
            // A cancelled dialog returns no files, and a file without a local path yields null;
            // either way the return leaves the stored editor untouched and the page unchanged.
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
            _settings.Editor = path; _settings.Save();
            RefillSettings();
        };
        ce.Children.Add(mine);
        Add(ce);
        // The terminal text is fixed at build time: a "Windows Terminal · " prefix only when
        // WindowsTerminal() finds it, then the shell's file name without extension, so a shell
        // path ending in pwsh.exe shows as pwsh.
        Note(Lang.F("Ctrl+Enter — терминал: на папке открывается в ней; .ps1, .cmd, .bat, .exe, .py запускаются, и окно остаётся открытым; на другом файле — в его папке. Сейчас: {0}.",
            (Terminal.WindowsTerminal() is null ? "" : "Windows Terminal · ") + Path.GetFileNameWithoutExtension(Terminal.Shell())));
        // Сохранённые маски и панели: экспорт в файл и импорт из него.
        Open(right, "МАСКИ И СОХРАНЁННОЕ");
        var bk = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 4), ItemSpacing = 6, LineSpacing = 6 };
        var export = new Button { Content = Lang.T("ЭКСПОРТ…"), Classes = { "small" } };
        ToolTip.SetTip(export, Lang.T("Всё своё в один файл .json: наборы масок, сохранённые панели, закрепления, набранные маски и наборы расширений."));
        // Both handlers are async lambdas that await their library methods; neither of them
        // rebuilds this page afterwards.
        export.Click += async (_, _) => await ExportLibrary();
        var import = new Button { Content = Lang.T("ИМПОРТ…"), Classes = { "small" } };
        ToolTip.SetTip(import, Lang.T("Добавить из файла экспорта, из панели, сохранённой в файл, или из файла вкладок .tab Total Commander — он встаёт в список одной записью. Своё не заменяется: что уже есть, остаётся как есть."));
        import.Click += async (_, _) => await ImportLibrary();
        bk.Children.Add(export);
        bk.Children.Add(import);
        Add(bk);
        Note("Файл экспорта переносит список «маски и сохранённое» на другую машину или в чистую копию программы.");
        // Шрифты — последняя секция страницы, на всю ширину.
        var fp = new StackPanel { Margin = new(0, 10, 0, 0) };
        _into = null;
        SectionBody.Children.Add(fp);
        Open(fp, "ШРИФТЫ");
        FillFonts();
        Note("Тема и интервал строк переключаются кнопками наверху окна.");
        // The final reset leaves _into null once the page is complete, matching the resets made
        // before each direct addition to SectionBody.
        _into = null;
    }
}
