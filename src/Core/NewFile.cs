/*
 * Creates an empty file in a folder. It checks the trimmed name, adds the extension only when the
 * name has none, and refuses a name already taken by a file or directory. It returns either the
 * new path or an error text.
 */
namespace PrivaVo.Core;

/// <summary>
/// Создание пустого файла в папке панели.
/// </summary>
public static class NewFile
{
    /// <summary>Расширения, предлагаемые при создании файла.</summary>
    public static readonly string[] Extensions = ["txt", "md", "json", "cmd", "ps1", "py", "html", "csv", "ini", "log"];

    /// <returns>путь созданного файла или пояснение, почему его не создать.</returns>
    public static (string? Path, string? Error) Create(string folder, string name, string extension)
    {
        name = name.Trim();
        if (name.Length == 0) return (null, "нет имени");
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return (null, "в имени есть недопустимый знак: \\ / : * ? \" < > |");
        // Example: "notes" with ".md" gives "notes.md", while "a.txt" keeps its own extension.
        string file = Path.HasExtension(name) || extension.Length == 0 ? name : name + "." + extension.Trim('.');
        string target = Path.Combine(folder, file);
        if (File.Exists(target) || Directory.Exists(target)) return (null, Lang.F("{0} уже есть в этой папке", file));
        try
        {
            // CreateNew fails if the name was taken after the check above, and that failure comes
            // back as the message.
            using (new FileStream(target, FileMode.CreateNew, FileAccess.Write)) { }
            return (target, null);
        }
        catch (Exception ex) { return (null, ex.Message); }
    }
}
