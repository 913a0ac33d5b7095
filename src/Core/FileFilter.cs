/*
 * Compiles a request's mask list once into three regex groups, an age limit and a fixed reference
 * time, then tests file names and modification times against them. From returns null for a null or
 * empty list, so callers can skip filtering entirely. Passes combines the name check with
 * AgeFilter.Fits, always measured against the captured Now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrivaVo.Core;

// === Фильтр запроса: маски, имена, давность и regex ===
public sealed class FileFilter
{
    private readonly Regex[] _names, _called, _expressions;
    public AgeLimit Age { get; }
    public DateTime Now { get; }

    private FileFilter(System.Collections.Generic.IReadOnlyList<string> masks, DateTime now)
    {
        // AgeFilter.Names drops every entry starting with '@', so only plain masks such as *.doc
        // land here.
        _names = Mask.Compile(AgeFilter.Names(masks));
        _called = Mask.Compile(masks.Where(SearchTokens.IsName).Select(m => m["@name:".Length..]));
        // When SearchTokens.RegexError returns non-null, the expression becomes (?!), which can
        // never match; because PassesName needs every expression to match, such a request lets no
        // name through.
        _expressions = masks.Where(SearchTokens.IsRegex).Select(m => SearchTokens.RegexError(m["@re:".Length..]) is null ? SearchTokens.Compile(m["@re:".Length..]) : new Regex("(?!)")).ToArray();
        Age = AgeFilter.Of(masks);
        Now = now;
    }

    // Истёкший таймаут сопоставления читается как «не подошло».
    private static bool Hit(Regex regex, string name)
    {
        // A timeout while matching counts as no match.
        try { return regex.IsMatch(name); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>null, если в запросе нет фильтра.</summary>
    public static FileFilter? From(System.Collections.Generic.IReadOnlyList<string> masks, DateTime? now = null) =>
        masks is { Count: > 0 } ? new FileFilter(masks, now ?? DateTime.Now) : null;

    public bool Passes(string name, DateTime modified) => PassesName(name) && AgeFilter.Fits(Age, modified, Now);

    /// <summary>Имя проходит маски, токены @name: и все выражения @re:.</summary>
    public bool PassesName(string name) =>
        (_names.Length == 0 || Mask.Matches(name, _names))
        && (_called.Length == 0 || Mask.Matches(name, _called))
        && _expressions.All(r => Hit(r, name));
}
