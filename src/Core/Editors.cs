namespace PrivaVo.Core;

/// <summary>
/// Чем открывать текст: edit.exe или micro.exe из поставки, иначе Блокнот.
/// </summary>
public static class Editors
{
    public static string? Edit
        => Archiver.Find([Path.Combine("Tools", "edit", "edit.exe")], ["edit.exe"]);

    public static string? Micro
        => Archiver.Find([Path.Combine("Tools", "micro", "micro.exe")], ["micro.exe"]);

    /// <summary>Текстовый редактор, работающий в консоли.</summary>
    public static bool InConsole(string editor)
    {
        // Only the file name counts, so a console editor at any path or in any case is recognised.
        var file = Path.GetFileName(editor).ToLowerInvariant();
        return file is "edit.exe" or "micro.exe";
    }

    /// <summary>Настройка → путь. Чего нет — открывает тем, что есть.</summary>
    public static string For(string setting)
        => setting switch
        {
            "notepad" => "notepad.exe",
            "" => Edit ?? "notepad.exe",
            "micro" => Micro ?? Edit ?? "notepad.exe",
            _ => File.Exists(setting) ? setting : Edit ?? "notepad.exe",
        };
}
