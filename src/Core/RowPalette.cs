using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Media;

namespace PrivaVo.Core;

/// <summary>
/// The compiled colouring of one theme half: plain rows, masks, and ages. Row classes:
/// folders, masks, last hour / day / week / month, system. Age is the file's date modified.
/// </summary>
public sealed class RowPalette
{
    /// <summary>
    /// Rules are kept in theme order; For returns the first that fits, so an earlier rule shadows a
    /// later one that also fits.
    /// </summary>
    private readonly List<Rule> _rules = [];

    public IBrush Plain { get; private set; } = new SolidColorBrush(Color.Parse("#c9d6de"));

    /// <summary>
    /// A fresh list of title and colour pairs on each read, so callers never see the internal rules
    /// change under them.
    /// </summary>
    public IReadOnlyList<(string Title, IBrush Colour)> Rules => _rules.Select(r => (r.Title, r.Colour)).ToList();

    /// <summary>The colour the active theme assigns to this mask family, or null when the theme has none.</summary>
    public IBrush? FamilyColour(string family) => _rules
        .FirstOrDefault(r => r.Kind == Kind.Mask && string.Equals(r.Family, family, System.StringComparison.OrdinalIgnoreCase))?.Colour;

    /// <summary>
    /// Applies colour edits: "@plain" replaces the plain colour, "rule:&lt;title&gt;" replaces a rule's colour.
    /// The rules keep their masks and family.
    /// </summary>
    public RowPalette Override(IReadOnlyDictionary<string, string>? map)
    {
        // A null map changes nothing and hands back the same palette, so calls can be chained
        // either way.
        if (map == null) return this;
        // A value that does not parse as a colour is skipped and the current colour stays.
        if (map.TryGetValue("@plain", out var plainHex) && Color.TryParse(plainHex, out var plainCol))
            Plain = new SolidColorBrush(plainCol);
        for (var i = 0; i < _rules.Count; i++)
            if (map.TryGetValue("rule:" + _rules[i].Title, out var hex) && Color.TryParse(hex, out var col))
                _rules[i] = _rules[i] with { Colour = new SolidColorBrush(col) };
        return this;
    }

    /// <summary>Compile a theme half: age, folder and system rules by kind, anything else as a mask family.</summary>
    public static RowPalette Load(ThemeSide side, IReadOnlyList<MaskFamily> families)
    {
        var palette = new RowPalette();
        if (Color.TryParse(side.Plain, out var plain)) palette.Plain = new SolidColorBrush(plain);
        foreach (var rule in side.Rules)
        {
            // A rule whose colour does not parse is dropped entirely rather than falling back to
            // plain.
            if (!Color.TryParse(rule.Colour, out var colour)) continue;
            // Any kind outside the six names is treated as a mask family, so a misspelt kind
            // becomes a mask lookup.
            var kind = rule.Kind.ToLowerInvariant() switch
            {
                "hour" => Kind.Hour, "day" => Kind.Day, "week" => Kind.Week, "month" => Kind.Month,
                "folders" => Kind.Dir, "system" => Kind.System, _ => Kind.Mask,
            };
            var masks = System.Array.Empty<Regex>();
            if (kind == Kind.Mask)
            {
                var family = families.FirstOrDefault(f => string.Equals(f.Id, rule.Family, System.StringComparison.OrdinalIgnoreCase));
                // A mask rule whose family id is not among the loaded families is dropped.
                if (family == null) continue;
                masks = Mask.Compile(family.Groups.SelectMany(g => g.Masks));
            }
            palette._rules.Add(new Rule(rule.Title, kind, new SolidColorBrush(colour), masks, rule.Family));
        }
        return palette;
    }

    /// <summary>The colour of one row: the first rule in order that fits, else the plain colour.</summary>
    public IBrush For(string name, bool isDir, System.DateTime? modified, bool isSystem = false)
    {
        // One clock reading per row, so every age rule is tested against the same moment.
        var now = System.DateTime.Now;
        foreach (var r in _rules)
        {
            var hit = r.Kind switch
            {
                Kind.Hour => modified is { } a1 && AgeFilter.Fits(AgeLimit.Hour, a1, now),
                Kind.Day => modified is { } a2 && AgeFilter.Fits(AgeLimit.Day, a2, now),
                Kind.Week => modified is { } a3 && AgeFilter.Fits(AgeLimit.Week, a3, now),
                Kind.Month => modified is { Year: > 1990 } a4 && (now.Date - a4.Date).Days is >= 0 and <= 31,
                Kind.Dir => isDir,
                Kind.System => isSystem,
                Kind.Mask => !isDir && Mask.Matches(name, r.Masks),
                _ => false,
            };
            if (hit) return r.Colour;
        }
        return Plain;
    }

    private enum Kind { Hour, Day, Week, Month, Dir, System, Mask }

    private sealed record Rule(string Title, Kind Kind, IBrush Colour, Regex[] Masks, string Family);
}
