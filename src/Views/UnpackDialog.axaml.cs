/*
 * Collects archive-extraction choices in a ChoiceWindow: destination, layout mode, conflict
 * handling, password, and deleting archives afterwards. Each group is a set of toggle chips kept
 * in a dictionary keyed by option string. A click writes that key into the shared UnpackOptions
 * object and calls Sync, which checks exactly the chip matching the stored value, so the chips act
 * as one-of-many choices. Choices land in the caller's options object as they are made, and Ask
 * only reports whether the dialog was accepted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>
/// Распаковка архивов: куда, как и что на совпадениях; пароль и удаление архивов после.
/// </summary>
public sealed class UnpackDialog : ChoiceWindow
{
    readonly UnpackOptions _o;
    readonly ToggleButton _delete;
    readonly TextBox _password;
    readonly Dictionary<string, ToggleButton> _target = new();
    readonly Dictionary<string, ToggleButton> _mode = new();
    readonly Dictionary<string, ToggleButton> _over = new();
    readonly TextBlock _explain = Hint("");

    private UnpackDialog(IReadOnlyList<string> archives, string fromDir, string? otherDir, int skipped, UnpackOptions o)
        : base("Распаковать", 740)
    {
        _o = o;
        // With no folder in the neighbouring panel, a stored "other" target is replaced before the
        // first Sync, so the disabled chip never shows as checked.
        if (otherDir is null) _o.Target = "here";      // соседняя панель не в папке — распаковывать туда нельзя

        Info("ОТКУДА", fromDir, null);
        var names = ChoiceWindow.Names(archives.Select(a => Path.GetFileName(a)).ToList());
        // skipped counts inputs filtered out before this dialog; it is only reported here.
        if (skipped > 0) names += "\n" + Lang.F("не архивы и следующие тома пропущены: {0}", skipped);
        Info("АРХИВЫ", archives.Count.ToString(), names);
        Divider();

        Row("КУДА", Chips(
            _target["other"] = Switch("В СОСЕДНЮЮ ПАНЕЛЬ", otherDir ?? "Соседняя панель стоит не в папке."),
            _target["here"] = Switch("ЗДЕСЬ", "Рядом с архивом, в той же папке.")), null);
        // This line needs the "other" entry that the Row call above creates while building its
        // chips.
        _target["other"].IsEnabled = otherDir is not null;

        Row("КАК", Chips(
            _mode["smart"] = Switch("УМНО", "Архив с одной папкой (или одним файлом) внутри ложится как есть; архив с россыпью файлов получает свою папку по имени архива."),
            _mode["folder"] = Switch("КАЖДЫЙ В СВОЮ ПАПКУ", "Всегда папка по имени архива, даже если внутри уже одна папка."),
            _mode["flat"] = Switch("ВСЁ В ОДНО МЕСТО", "Содержимое всех архивов — прямо в выбранную папку, без своих папок.")), _explain);

        Row("СОВПАДЕНИЯ", Chips(
            _over["rename"] = Switch("ПЕРЕИМЕНОВАТЬ", "Файл с тем же именем уже есть — новый получит имя с номером; папка архива — «имя (2)»."),
            _over["overwrite"] = Switch("ЗАМЕНИТЬ", "Файлы с тем же именем перезаписываются."),
            _over["skip"] = Switch("ПРОПУСТИТЬ", "Файлы с тем же именем не трогаются.")), null);

        Divider();
        _password = Box(o.Password, 260, "пароль, если архивы закрыты", true);
        Row("ПАРОЛЬ", _password, null);
        _delete = Switch("УДАЛИТЬ АРХИВЫ", "После удачной распаковки архив (и все его тома) уходит в корзину. С предупреждениями или ошибкой — остаётся.");
        Row("ПОСЛЕ", Chips(_delete), Hint("Целостность проверяется при распаковке: PeaZip сверяет контрольную сумму каждого файла."));
        Ok.Content = "РАСПАКОВАТЬ";
        Ok.Classes.Add("run");

        // Clicking an already checked chip would toggle it off, but Sync sets it back from _o.
        // This keeps one chip checked as long as the stored value is one of the keys; an unknown
        // value leaves the whole group unchecked.
        foreach (var (id, b) in _target) b.Click += (_, _) => { _o.Target = id; Sync(); };
        foreach (var (id, b) in _mode) b.Click += (_, _) => { _o.Mode = id; Sync(); };
        foreach (var (id, b) in _over) b.Click += (_, _) => { _o.Overwrite = id; Sync(); };
        // IsChecked is a nullable bool, so only an explicit true enables deletion.
        _delete.Click += (_, _) => { _o.DeleteArchives = _delete.IsChecked == true; Sync(); };
        // Password edits skip Sync because no other control depends on the password.
        _password.TextChanged += (_, _) => _o.Password = _password.Text ?? "";
        Sync();
    }

    void Sync()                                                 // одна картина: состояние через IsChecked
    {
        foreach (var (id, b) in _target) b.IsChecked = _o.Target == id;
        foreach (var (id, b) in _mode) b.IsChecked = _o.Mode == id;
        foreach (var (id, b) in _over) b.IsChecked = _o.Overwrite == id;

        // Deletion is cleared in the options themselves, not just in the UI. Choosing skip
        // therefore discards an earlier delete choice, and switching back to another mode does not
        // restore it.
        if (_o.Overwrite == "skip") _o.DeleteArchives = false;  // пропущенные файлы остались только в архивах
        _delete.IsEnabled = _o.Overwrite != "skip";
        ToolTip.SetTip(_delete, Lang.T(_o.Overwrite == "skip"
            ? "При «ПРОПУСТИТЬ» архивы не удаляются: пропущенные файлы остались только в них."
            : "После удачной распаковки архив (и все его тома) уходит в корзину. С предупреждениями или ошибкой — остаётся."));
        _delete.IsChecked = _o.DeleteArchives;
        // The warn class marks the chip while deletion is on.
        _delete.Classes.Set("warn", _o.DeleteArchives);

        // Any mode other than folder or flat, including smart or an unknown value, gets the smart
        // explanation.
        _explain.Text = Lang.T(_o.Mode switch
        {
            "folder" => "Каждый архив — в папку со своим именем.",
            "flat" => "Всё содержимое — в одну папку; совпадающие имена решает строка ниже.",
            _ => "Одна папка внутри — ляжет как есть; россыпь файлов — получит папку по имени архива. Если такое имя уже занято — тоже своя папка.",
        });
    }

    /// <summary>Окно; true — распаковывать.</summary>
    public static async Task<bool> Ask(Window owner, IReadOnlyList<string> archives, string fromDir, string? otherDir, int skipped, UnpackOptions o)
    {
        // The constructor may already change o before the user touches anything, for example by
        // forcing the target to here or clearing delete under skip.
        var dialog = new UnpackDialog(archives, fromDir, otherDir, skipped, o);
        await dialog.ShowOver(owner);
        return dialog.Accepted;
    }
}
