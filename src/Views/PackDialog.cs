/*
 * Builds the pack dialog: one chip row or text box for each packing choice, bound to a
 * caller-owned PackOptions. Every click or edit writes its value into that object and then calls
 * Sync, which prunes choices the current encryption or machine rules out and redraws every chip,
 * hint and the OK button from the options. Ask shows the dialog over its owner and reports whether
 * the user accepted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>
/// Упаковка: форматы, уровень, пароль, один архив или каждому свой, имя архива, SFX и что после.
/// </summary>
public sealed class PackDialog : ChoiceWindow
{
    /// <summary>
    /// The caller's object is edited in place, so a cancelled dialog still leaves its changes in
    /// it.
    /// </summary>
    readonly PackOptions _o;
    readonly string _fromDir;
    /// <summary>
    /// Sync reads _names[0], so the list must hold at least one name.
    /// </summary>
    readonly IReadOnlyList<string> _names;
    /// <summary>
    /// Each map goes from the option string (format id, level, encryption key and so on) to its
    /// chip. Click handlers write that key into the options, and Sync checks the chip whose key
    /// matches.
    /// </summary>
    readonly Dictionary<string, ToggleButton> _formats = new();
    readonly Dictionary<string, ToggleButton> _levels = new();
    readonly Dictionary<string, ToggleButton> _encryption = new();
    readonly Dictionary<string, ToggleButton> _scope = new();
    readonly Dictionary<string, ToggleButton> _layout = new();
    readonly Dictionary<string, ToggleButton> _sfxEnvs = new();
    readonly Dictionary<string, ToggleButton> _sfxWrappers = new();
    readonly TextBox _password, _prefix, _suffix, _sfxPath;
    readonly ToggleButton _underscore, _verify, _delete;
    /// <summary>
    /// These hints start empty; Sync fills them.
    /// </summary>
    readonly TextBlock _formatHint = Hint(""), _nameHint = Hint(""), _sfxHint = Hint("");
    /// <summary>
    /// Both rows are shown only while the SFX format is chosen.
    /// </summary>
    readonly Grid _sfxWhere, _sfxWrap;

    /// <summary>
    /// As in UnpackDialog, every click writes straight into the caller's options.
    /// </summary>
    private PackDialog(string fromDir, IReadOnlyList<string> names, string outRoot, PackOptions o)
        : base("Упаковать", 760)
    {
        _o = o;
        _fromDir = fromDir;
        _names = names;

        Info("ОТКУДА", fromDir, null);
        Info("ОБЪЕКТЫ", names.Count.ToString(), ChoiceWindow.Names(names));
        Info("КУДА", outRoot, null);
        Divider();

        foreach (var f in Archiver.Formats)
        {
            _formats[f.Id] = Switch(f.Label, "");
            ToolTip.SetShowOnDisabled(_formats[f.Id], true);   // серый формат говорит, почему
        }
        Row("ФОРМАТЫ", Chips(_formats.Values.ToArray()), _formatHint);
        foreach (var level in Archiver.Levels)
            _levels[level] = Switch(level, level == "0" ? "Без сжатия; у ZSTD и LZ4 — самый быстрый." : level == "9" ? "Сильнее всего и дольше всего." : Lang.F("Уровень сжатия {0}.", level));
        Row("УРОВЕНЬ", Chips(_levels.Values.ToArray()), Hint("TAR не сжимает: уровень ему не нужен."));
        Row("ШИФРОВАНИЕ", Chips(
            _encryption["none"] = Switch("НЕТ", "Без пароля."),
            _encryption["aes256"] = Switch("AES-256", "Пароль на содержимое; имена файлов видны. Только 7Z и SFX."),
            _encryption["names"] = Switch("AES-256 + ИМЕНА", "Пароль и на содержимое, и на имена файлов (в 7Z). Только 7Z и SFX.")), null);
        _password = Box(o.Password, 260, "пароль для 7Z и SFX", true);
        Row("ПАРОЛЬ", _password, null);
        Divider();

        Row("СКОЛЬКО", Chips(
            _scope["each"] = Switch("КАЖДОМУ СВОЙ", "У каждого отмеченного объекта — свой архив."),
            _scope["one"] = Switch("ОДИН НА ВСЁ", "Все отмеченные — в один архив с именем папки.")), null);
        Row("РАСКЛАДКА", Chips(
            _layout["flat"] = Switch("РЯДОМ", "Архивы ложатся прямо в папку назначения."),
            _layout["per_folder"] = Switch("В СВОЮ ПАПКУ", "Каждый архив — в папку со своим именем внутри папки назначения.")), null);
        _prefix = Box(o.Prefix, 150, "префикс", false);
        _suffix = Box(o.Suffix, 150, "суффикс", false);
        _underscore = Switch("ПРОБЕЛЫ → _", "Пробелы в имени архива заменяются на «_».");
        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { _prefix, new TextBlock { Text = "+ имя +", Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) },
                         _suffix, new StackPanel { Margin = new Thickness(0, 4, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children = { _underscore } } } };
        Row("ИМЯ", name, _nameHint);

        foreach (var (value, label, _) in Archiver.SfxEnvs)
            _sfxEnvs[value] = Switch(label, value.Length == 0 ? "Без корня: только путь ниже." : value);
        _sfxPath = Box(o.SfxPath, 260, "{name}", false);
        // Row returns the grid it builds, so Sync can hide the SFX rows.
        _sfxWhere = Row("SFX: КУДА", new StackPanel { Children = { Chips(_sfxEnvs.Values.ToArray()), _sfxPath } }, _sfxHint);
        foreach (var (id, label, suffix) in Archiver.SfxWrappers)
            _sfxWrappers[id] = Switch(label, Lang.F("Готовый .exe ещё и в {0}: имя.exe{1}", label, suffix));
        _sfxWrap = Row("SFX: ОБЁРТКИ", Chips(_sfxWrappers.Values.ToArray()), null);
        Divider();

        _verify = Switch("ПРОВЕРИТЬ", "Каждый готовый архив читается заново и сверяется (7-Zip t).");
        _delete = Switch("УДАЛИТЬ ИСХОДНИКИ", "Когда все форматы набора удались, исходники уходят в корзину. С ошибкой — остаются.");
        Row("ПОСЛЕ", Chips(_verify, _delete), null);
        Ok.Content = "УПАКОВАТЬ";
        Ok.Classes.Add("run");

        // Formats and SFX wrappers are sets; the other keys are the exact strings stored in the options.
        foreach (var (id, b) in _formats) b.Click += (_, _) => { if (b.IsChecked == true) _o.Formats.Add(id); else _o.Formats.Remove(id); Sync(); };
        foreach (var (id, b) in _sfxWrappers) b.Click += (_, _) => { if (b.IsChecked == true) _o.SfxWrappers.Add(id); else _o.SfxWrappers.Remove(id); Sync(); };
        foreach (var (id, b) in _levels) b.Click += (_, _) => { _o.Level = id; Sync(); };
        foreach (var (id, b) in _encryption) b.Click += (_, _) => { _o.Encryption = id; Sync(); };
        foreach (var (id, b) in _scope) b.Click += (_, _) => { _o.Scope = id; Sync(); };
        foreach (var (id, b) in _layout) b.Click += (_, _) => { _o.Layout = id; Sync(); };
        foreach (var (id, b) in _sfxEnvs) b.Click += (_, _) => { _o.SfxEnv = id; Sync(); };
        _underscore.Click += (_, _) => { _o.Underscore = _underscore.IsChecked == true; Sync(); };
        _verify.Click += (_, _) => { _o.Verify = _verify.IsChecked == true; Sync(); };
        _delete.Click += (_, _) => { _o.DeleteSource = _delete.IsChecked == true; Sync(); };
        // Sync never reads the password, so a keystroke here does not redraw the dialog.
        _password.TextChanged += (_, _) => _o.Password = _password.Text ?? "";
        _prefix.TextChanged += (_, _) => { _o.Prefix = _prefix.Text ?? ""; Sync(); };
        _suffix.TextChanged += (_, _) => { _o.Suffix = _suffix.Text ?? ""; Sync(); };
        _sfxPath.TextChanged += (_, _) => { _o.SfxPath = _sfxPath.Text ?? ""; Sync(); };
        // Runs once before showing, so options brought in by the caller are pruned and reflected
        // before the first click.
        Sync();
    }

    /// <summary>Every chip from the options, as in UnpackDialog.</summary>
    void Sync()
    {
        // A format this machine can't make, or that can't hold the chosen encryption, leaves the choice.
        _o.Formats.RemoveAll(id => !Archiver.Formats.Any(f => f.Id == id) || Archiver.DisabledReason(id, _o.Encryption).Length > 0);
        // The same DisabledReason call as in the prune above decides whether each chip is enabled
        // and what its tooltip says.
        foreach (var f in Archiver.Formats)
        {
            var why = Archiver.DisabledReason(f.Id, _o.Encryption);
            _formats[f.Id].IsEnabled = why.Length == 0;
            _formats[f.Id].IsChecked = _o.Formats.Contains(f.Id);
            // A disabled chip shows its translated reason; an enabled one shows its label and
            // extension, such as "label → .ext".
            ToolTip.SetTip(_formats[f.Id], why.Length > 0 ? Lang.T(why) : f.Label + " → " + f.Ext);
        }
        foreach (var (id, b) in _levels) b.IsChecked = _o.Level == id;
        foreach (var (id, b) in _encryption) b.IsChecked = _o.Encryption == id;
        foreach (var (id, b) in _scope) b.IsChecked = _o.Scope == id;
        foreach (var (id, b) in _layout) b.IsChecked = _o.Layout == id;
        foreach (var (id, b) in _sfxEnvs) b.IsChecked = _o.SfxEnv == id;
        foreach (var (id, b) in _sfxWrappers) b.IsChecked = _o.SfxWrappers.Contains(id);
        // The password box is enabled only when some encryption is chosen.
        _password.IsEnabled = _o.Encryption != "none";
        _underscore.IsChecked = _o.Underscore;
        _verify.IsChecked = _o.Verify;
        _delete.IsChecked = _o.DeleteSource;
        _delete.Classes.Set("warn", _o.DeleteSource);
        // With one object, the "one archive" chip is disabled. Scope may still hold "one"; the
        // baseName check below also requires more than one name, so it falls back to the object's
        // own name.
        _scope["one"].IsEnabled = _names.Count > 1;
        // OK is enabled only while at least one format survives the prune.
        Ok.IsEnabled = _o.Formats.Count > 0;

        _formatHint.Text = _o.Formats.Count == 0 ? Lang.T("Выберите хотя бы один формат.")
            : Lang.T("Каждый отмеченный формат — свой архив: ") + string.Join(", ", Archiver.Formats.Where(f => _o.Formats.Contains(f.Id)).Select(f => f.Label));
        // The name of the first set, as PackJob builds it.
        string baseName = _o.Scope == "one" && _names.Count > 1
            ? (Path.GetFileName(_fromDir.TrimEnd('\\', '/')) is { Length: > 0 } root ? root : "archive")
            : Archiver.BaseName(Path.Combine(_fromDir, _names[0]));
        // The extension comes from the first chosen format in Archiver.Formats order, not click
        // order, and is empty when none is chosen.
        var ext = Archiver.Formats.FirstOrDefault(f => _o.Formats.Contains(f.Id))?.Ext ?? "";
        // The example uses archive number 1. For fromDir "/data/work/" with two names and scope
        // "one", the trimmed path's file name gives base "work"; a root such as "/" trims to empty
        // and gives "archive".
        _nameHint.Text = Lang.F("Например: {0}. Одиночная N в префиксе или суффиксе — номер архива.", Archiver.DisplayName(baseName, _o, 1) + ext);
        // Both SFX rows share one visibility flag, tied to the "sfx" format id.
        _sfxWhere.IsVisible = _sfxWrap.IsVisible = _o.Formats.Contains("sfx");
        // The install path is rebuilt from the environment, the path template and the same base
        // name as the example.
        _sfxHint.Text = Lang.F("Установится в: {0}", Archiver.SfxInstallPath(_o.SfxEnv, _o.SfxPath, baseName));
    }

    /// <summary>Окно; true — упаковывать.</summary>
    public static async Task<bool> Ask(Window owner, string fromDir, IReadOnlyList<string> names, string outRoot, PackOptions o)
    {
        // The constructor is private, so this is the only way to open the dialog.
        var dialog = new PackDialog(fromDir, names, outRoot, o);
        await dialog.ShowOver(owner);
        // The result is Accepted as it stands after the window closes.
        return dialog.Accepted;
    }
}
