using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrivaVo.Core;

/// <summary>Mask tokens that test a file's name ("@name:") or a pattern ("@re:") rather than a plain mask.</summary>
public static class SearchTokens
{
    public const string Name = "@name:";
    public const string Regex = "@re:";

    public static bool IsName(string mask) => mask.StartsWith(Name, StringComparison.OrdinalIgnoreCase);

    public static bool IsRegex(string mask) => mask.StartsWith(Regex, StringComparison.OrdinalIgnoreCase);

    public static bool IsSearch(string mask) => IsName(mask) || IsRegex(mask);

    public static bool Any(IEnumerable<string>? masks) => masks != null && masks.Any(IsSearch);

    /// <summary>
    /// Case-insensitive and culture-invariant, with a 250 ms match timeout so a costly pattern
    /// cannot stall a search.
    /// </summary>
    public static System.Text.RegularExpressions.Regex Compile(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>The error message of a pattern that does not compile, or null when it compiles or is blank.</summary>
    public static string? RegexError(string pattern)
    {
        // A blank pattern counts as no pattern, not as an error.
        if (pattern.Trim().Length == 0) return null;
        try
        {
            Compile(pattern);
            return null;
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }
    }
}
