namespace PrivaVo.Core;

/// <summary>
/// Путь из буфера обмена: первая непустая строка без кавычек вокруг.
/// Что не полный путь — пусто.
/// </summary>
public static class ClipboardPath
{
    public static string Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        // Only the first non-blank line counts; quotes are trimmed one layer at a time, so
        // "'C:\x'" is stripped of both kinds.
        var first = text!.Split('\n')
            .Select(l => l.Trim().Trim('"', '\'', '«', '»').Trim())
            .FirstOrDefault(l => l != "") ?? "";
        if (first == "")
            return "";
        if (first.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(first, UriKind.Absolute, out var u) && u.IsFile)
            first = u.LocalPath;
        // Runs before the fully-qualified check, so %USERPROFILE%\x can pass while a bare relative
        // name cannot.
        first = Environment.ExpandEnvironmentVariables(first);
        if (OperatingSystem.IsWindows())
        {
            first = first.Replace('/', '\\');
            // C: без слайша — не путь, а обозначение диска
            if (first.Length == 2 && first[1] == ':' && char.IsLetter(first[0]))
                first += '\\';
        }
        // Relative paths would resolve against the process's current folder, so they are rejected
        // rather than guessed.
        if (!Path.IsPathFullyQualified(first))
            return "";
        try { first = Path.GetFullPath(first); }
        catch { return ""; }
        if (Path.GetPathRoot(first) == first)
            return first; // корень диска уже со слайшом, обрезать нельзя
        // C:\dir\ becomes C:\dir, so the same folder typed with or without the slash compares
        // equal.
        return Path.TrimEndingDirectorySeparator(first);
    }
}
