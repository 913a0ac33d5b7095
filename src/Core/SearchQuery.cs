using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrivaVo.Core;

/// <summary>
/// One search, as the user made it: free text plus extension masks, picked mask groups, a file-age and
/// an optional regex. It is turned into mask tokens: type masks as they are, names as "@name:&lt;glob&gt;",
/// patterns as "@re:&lt;pattern&gt;" and the age as "@age:…".
/// </summary>
public sealed class SearchQuery
{
    /// <summary>What the name box holds as written.</summary>
    public string Name { get; set; } = "";

    public List<string> Groups { get; set; } = [];  // mask group ids
    public AgeLimit Age { get; set; }
    public string Regex { get; set; } = "";

    /// <summary>The star/question mask of each piece ("2024" → *2024*); a piece that already has a wildcard stays as it is.</summary>
    public static List<string> NameMasks(string text) => MaskText.Split(text)
        .Select(t => t.IndexOfAny(['*', '?']) >= 0 ? t : "*" + t + "*").ToList();

    /// <summary>
    /// Splits the name box text: /pattern/ pieces become regexes, pieces that are a bare extension
    /// (".png" or "*.png") become type masks, and the rest are names.
    /// </summary>
    public static SearchKeys Keys(string? text)
    {
        var regexes = new List<string>();
        // /pattern/ pieces are removed before the split, so commas inside a pattern do not break
        // it up.
        var rest = RegexKey.Replace(text ?? "", m => { regexes.Add(m.Groups["re"].Value); return ""; });
        var types = new List<string>();
        var names = new List<string>();
        foreach (var piece in MaskText.Split(rest))
            if (TypeKey.IsMatch(piece) && piece != ".")
                types.Add(piece.StartsWith('*') ? piece : "*" + piece);
            else
                names.Add(piece);
        return new SearchKeys(types, names, regexes);
    }

    /// <summary>The name box's text: the name, followed by the regex as /expression/ when there is one.</summary>
    public string FieldText() => Regex.Trim().Length == 0
        ? Name
        : ((Name.Trim().Length == 0 ? "" : Name.TrimEnd() + ", ") + '/' + Regex.Trim() + '/');

    /// <summary>The mask tokens of this search.</summary>
    public List<string> Tokens(IReadOnlyDictionary<string, List<string>> groupMasks)
    {
        var tokens = new List<string>();
        var text = Keys(Name);
        // Unknown group ids are skipped silently.
        foreach (var id in Groups)
            if (groupMasks.TryGetValue(id, out var masks)) tokens.AddRange(masks);
        tokens.AddRange(text.Types);
        // All name pieces share one token list: "a, b*" gives "@name:*a*" and "@name:b*".
        tokens.AddRange(NameMasks(string.Join(",", text.Names)).Select(m => "@name:" + m));
        tokens.AddRange(text.Regexes.Select(r => "@re:" + r));
        // The separate regex field adds to any /pattern/ pieces from the name box; it does not
        // replace them.
        if (Regex.Trim().Length > 0) tokens.Add("@re:" + Regex.Trim());
        if (Age != AgeLimit.None)
            tokens.Add(Age switch
                { AgeLimit.Hour => "@age:hour", AgeLimit.Day => "@age:day", _ => "@age:week" });
        return tokens;
    }

    public string Title(Func<string, string> groupTitle)
    {
        var parts = new List<string>();
        if (Name.Trim().Length > 0) parts.Add(Name.Trim());
        if (Groups.Count > 0)
            parts.Add(Groups.Count <= 2 ? string.Join(", ", Groups.Select(groupTitle)) : Lang.F("групп {0}", Groups.Count));
        if (Age != AgeLimit.None) parts.Add(Lang.T(Age switch { AgeLimit.Hour => "за час", AgeLimit.Day => "за сутки", _ => "за неделю" }));
        if (Regex.Trim().Length > 0) parts.Add('/' + Regex.Trim() + '/');
        return Lang.T("ПОИСК") + ": " + (parts.Count > 0 ? string.Join(" · ", parts) : Lang.T("все файлы"));
    }

    /// <summary>
    /// Groups is copied into a new list so changes to the copy leave this search untouched.
    /// </summary>
    public SearchQuery Copy() => new() { Name = Name, Groups = [.. Groups], Age = Age, Regex = Regex };

    /// <summary>A /pattern/ piece that stands alone between the start, a comma, a semicolon or a line break and the next one.</summary>
    private static readonly Regex RegexKey = new(@"(?<=^|[,;\r\n])\s*/(?<re>(?:\\.|[^/\\\r\n])+)/\s*(?=$|[,;\r\n])", RegexOptions.CultureInvariant);
    /// <summary>A piece whose entire body is an extension: ".png" or "*.png".</summary>
    private static readonly Regex TypeKey = new(@"^\*?\.[^.*?\\/\s]*$", RegexOptions.CultureInvariant);
}

/// <summary>The pieces of one search's name box text (<see cref="SearchQuery.Keys"/>).</summary>
public sealed record SearchKeys(List<string> Types, List<string> Names, List<string> Regexes);
