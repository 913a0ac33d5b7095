namespace PrivaVo.Core;

/// <summary>
/// Пользовательский текст масок → нормализованные маски.
/// </summary>
public static class MaskText
{
    /// <summary>Запятые, точки с запятой и переводы строк - разделители, пробел - часть маски.</summary>
    public static List<string> Split(string value)
    {
        // CRLF and a lone CR become LF before LF becomes a comma, so each line break yields one
        // separator and no empty piece.
        var normalized = (value ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace('\n', ',').Replace(';', ',');
        return normalized.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    /// <summary>
    /// «.mp3» → «*.mp3»; «name» → «*name*»; имена с точкой, пути и маски
    /// со знаками подстановки не трогаются, только регистр приводится к нижнему.
    /// </summary>
    public static string NormalizeToken(string token)
    {
        var raw = (token ?? "").Trim();
        // Регулярное выражение остаётся как есть: смена регистра изменила бы его смысл.
        if (SearchTokens.IsRegex(raw)) return raw;
        // «@name:» - поиск по имени: звёздочки к нему не дописываются, приводится только регистр.
        if (SearchTokens.IsName(raw))
            return "@name:" + raw["@name:".Length..].Trim().ToLowerInvariant();
        // Quotes are stripped and backslashes become slashes before the checks, so a quoted
        // Windows path is caught by the "/" test below.
        string lower = raw.Trim('"', '\'').Replace('\\', '/').ToLowerInvariant();
        if (lower.Length == 0) return "";
        if (AgeFilter.IsToken(lower)) return lower;
        // Wildcards, brackets or a slash mean the token is already a pattern or a path; only lower
        // case is applied.
        if (lower.IndexOfAny(['*', '?', '[', ']']) >= 0 || lower.Contains('/')) return lower;
        if (lower.StartsWith('.')) return "*" + lower;
        // A dot inside, as in "readme.txt", is taken as an exact file name and gets no stars.
        if (lower.Contains('.')) return lower;
        return "*" + lower + "*";
    }

    /// <summary>Нормализация списка токенов с удалением явных дублей, порядок сохраняется.</summary>
    public static List<string> NormalizeTokens(IEnumerable<string> items)
    {
        var result = new List<string>();
        // Duplicates are compared case-insensitively after normalising, so "MP3" and ".mp3" both
        // become "*.mp3" and count once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var token = NormalizeToken(item);
            if (token.Length > 0 && seen.Add(token)) result.Add(token);
        }
        return result;
    }

    /// <summary>То же для строки с любыми разделителями.</summary>
    public static List<string> NormalizeTokens(string text) => NormalizeTokens(Split(text));

    /// <summary>Маски одной строкой через запятую.</summary>
    public static string ToText(IEnumerable<string> masks) => string.Join(", ", masks);

    /// <summary>
    /// Разворачивает «@group:uid» в маски группы, остальное нормализует.
    /// Неизвестные группы пропускаются.
    /// </summary>
    public static List<string> Expand(IEnumerable<string> items, IReadOnlyDictionary<string, List<string>> groups)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var token = (item ?? "").Trim();
            if (token.Length == 0) continue;
            if (token.StartsWith("@group:"))
            {
                // token[7..] drops "@group:"; an unknown group id adds nothing.
                if (!groups.TryGetValue(token[7..], out var members)) continue;
                foreach (var m in members) Add(m);
            }
            else Add(token);
        }
        return result;

        void Add(string pattern)
        {
            var norm = NormalizeToken(pattern);
            if (norm.Length > 0 && seen.Add(norm)) result.Add(norm);
        }
    }

    /// <summary>Включённое без исключённого.</summary>
    public static List<string> Effective(IEnumerable<string> include, IEnumerable<string> exclude,
        IReadOnlyDictionary<string, List<string>> groups)
    {
        // Exclusions are expanded and normalised the same way, so excluding a group also removes
        // masks that came in through another group.
        var excluded = new HashSet<string>(Expand(exclude, groups), StringComparer.OrdinalIgnoreCase);
        return Expand(include, groups).Where(m => !excluded.Contains(m)).ToList();
    }
}
