using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrivaVo.Core;

/// <summary>
/// What a saved set is called: the typed name, or the machine's name joined with the kind of set.
/// </summary>
public static partial class SaveName
{
    // Account names that say nothing about the machine and are not offered as names.
    private static readonly string[] Shared =
    [
        "admin", "administrator", "user", "users", "owner", "guest", "default",
        "defaultuser0", "home", "pc", "test", "WDAGUtilityAccount",
    ];

    /// <summary>
    /// The cleaned typed name when it has any usable characters; otherwise the machine name and the kind
    /// of set joined with "_", or the bare kind where no usable machine name could be had.
    /// </summary>
    public static string For(Snapshot snapshot, string? typed = null, string? host = null, string? user = null)
    {
        if (typed != null)
        {
            var chosen = Clean(typed);
            if (chosen is { Length: > 0 }) return chosen;
        }
        // Uses hyphens with "_" as joiner, while Offer uses spaces with " - ": one is a stored
        // name, the other a readable suggestion.
        var kind = snapshot.IsPair ? "two-panels" : "one-panel";
        // Passing host and user in lets callers and tests avoid the real machine and account.
        var machine = Machine(host ?? Host(), user ?? Environment.UserName);
        return machine == null ? kind : machine + "_" + kind;
    }

    /// <summary>
    /// A readable name to offer for a new save: the machine and the panel count, numbered from 2 when
    /// that name is already taken.
    /// </summary>
    public static string Offer(Snapshot snapshot, IEnumerable<string> taken,
                               string? host = null, string? user = null)
    {
        var kind = snapshot.IsPair ? "two panels" : "one panel";
        var machine = Machine(host ?? Host(), user ?? Environment.UserName);
        var offer = machine == null ? kind : machine + " - " + kind;
        var names = new HashSet<string>(taken, StringComparer.CurrentCultureIgnoreCase);
        if (!names.Contains(offer)) return offer;
        // Counting starts at 2, so the second layout is "PC - one panel 2", never "1"; the loop
        // ends once a free number is found.
        for (var copy = 2; ; copy++)
            if (!names.Contains($"{offer} {copy}")) return $"{offer} {copy}";
    }

    /// <summary>
    /// The cleaned host name unless it looks generated at install time; otherwise a usable user name;
    /// null when neither fits.
    /// </summary>
    public static string? Machine(string host, string user)
    {
        host = Clean(host);
        // A host name is used unless it looks install-generated, such as "DESKTOP-" followed by
        // four or more letters and digits with at least one digit.
        if (host.Length >= 2 && !Random().IsMatch(host)) return host;
        // Dots in a user name become hyphens before cleaning, so "first.last" becomes
        // "first-last".
        user = Clean(user.Replace('.', '-'));
        // A user name must be 2 to 20 ASCII letters, digits, hyphens or underscores, hold at least
        // one letter, and not be a shared account name.
        return user.Length is >= 2 and <= 20
            && user.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            && user.Any(char.IsAsciiLetter)
            && !Shared.Contains(user, StringComparer.OrdinalIgnoreCase)
            ? user : null;
    }

    private static string Clean(string text)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var raw in text.Trim())
        {
            // Any other character, spaces included, becomes a separator: "my pc!" becomes "my_pc".
            var c = char.IsLetterOrDigit(raw) || raw is '-' or '_' ? raw : '_';
            // Runs of separators collapse into one; an underscore before a hyphen gives way to it.
            if (c == '_' && sb.Length > 0 && sb[^1] is '-' or '_') continue;
            if (c == '-' && sb.Length > 0 && sb[^1] == '_') sb.Length--;
            sb.Append(c);
        }
        var result = sb.ToString().Trim(['_', '-']);
        // Cut to 60 characters, then trailing separators left by the cut are trimmed, so the
        // result may be shorter.
        return result.Length <= 60 ? result : result[..60].TrimEnd('_', '-');
    }

    private static string Host()
    {
        // If the DNS host name cannot be read, the machine name is used instead.
        try { return System.Net.Dns.GetHostName(); }
        catch { return Environment.MachineName; }
    }

    /// <summary>Host names generated at install time rather than typed in.</summary>
    [GeneratedRegex(@"^(DESKTOP|LAPTOP|WIN|MININT|PC|USER)-(?=[A-Z0-9]*[0-9])[A-Z0-9]{4,}$",
        RegexOptions.IgnoreCase)]
    private static partial Regex Random();
}
