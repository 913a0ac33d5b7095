/*
 * Converts between tab files with [activetabs] and [inactivetabs] sections and Snapshot objects.
 * Parse decodes the bytes into lines through Lines, collects key=value pairs per section, and
 * Panel turns each section's keys into a PanelSnap. activetabs becomes Left and inactivetabs
 * becomes Right; when only inactivetabs is present, it becomes Left. Bytes writes each value in
 * ansi unless it would not round-trip, and Lines reads such values back as marked UTF-8. FromTc
 * and ToTc normalize paths in opposite directions.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PrivaVo.Core;

/// <summary>
/// Вкладки в формате Тоталки: секции [activetabs] и [inactivetabs] с ключами N_path/N_caption/
/// N_options и activetab.
/// </summary>
public static class TcTabs
{
    private const string ThisPc = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
    private static readonly byte[] Utf8Mark = [0xEF, 0xBB, 0xBF];

    [DllImport("kernel32.dll")] static extern uint GetACP();

    /// <summary>Ansi-кодировка строк ключей в настройках Тотала.</summary>
    public static Encoding Ansi
    {
        // Uses the system ANSI code page on Windows and code page 1252 elsewhere; if that code
        // page cannot be loaded, Latin1 is used.
        get
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            try { return Encoding.GetEncoding(OperatingSystem.IsWindows() ? (int)GetACP() : 1252); }
            catch { return Encoding.Latin1; }
        }
    }

    public static bool Is(string path) => string.Equals(Path.GetExtension(path), ".tab", StringComparison.OrdinalIgnoreCase);

    public static Snapshot Read(string path, Encoding? ansi = null)
        => Parse(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path), ansi);

    public static void Write(string path, Snapshot snapshot, Encoding? ansi = null)
        => File.WriteAllBytes(path, Bytes(snapshot, ansi));

    public static Snapshot Parse(byte[] bytes, string name, Encoding? ansi = null)
    {
        var panels = new Dictionary<string, PanelSnap>(StringComparer.OrdinalIgnoreCase);
        var section = "";
        var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Stores the finished section only if it has a name, has not been seen before and yields
        // at least one tab. A repeated section therefore keeps its first copy, and keys before any
        // header are dropped; the key set is reset every time.
        void Close()
        {
            if (section.Length > 0 && !panels.ContainsKey(section) && Panel(keys) is { } panel) panels[section] = panel;
            keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        foreach (var raw in Lines(bytes, ansi ?? Ansi))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                Close();
                section = line[1..^1].Trim();
                continue;
            }
            var eq = line.IndexOf('=');
            // Only a line with a key before '=' counts, and a later duplicate key in the same
            // section replaces the earlier value.
            if (eq > 0) keys[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        Close();

        panels.TryGetValue("activetabs", out var left);
        panels.TryGetValue("inactivetabs", out var right);
        if (left is null && right is null) throw new InvalidDataException(Lang.T("в файле .tab нет вкладок"));

        // Hashes the file bytes together with the name, so identical contents saved under two
        // names get different Ids; 8 lowercase hex characters of the SHA-256 are kept.
        var fingerprint = bytes.Concat(Encoding.UTF8.GetBytes(name)).ToArray();
        return new Snapshot
        {
            Id = Convert.ToHexString(SHA256.HashData(fingerprint))[..8].ToLowerInvariant(),
            Name = name,
            Left = left ?? right!,
            Right = left is null ? null : right,
        };
    }

    private static PanelSnap? Panel(Dictionary<string, string> keys)
    {
        var tabs = new List<TabSnap>();
        // Tabs are read from index 0 up to the first missing N_path, so with 0_path, 1_path and
        // 3_path present only two tabs are read.
        for (var n = 0; keys.TryGetValue($"{n}_path", out var path); n++)
        {
            var o = (keys.TryGetValue($"{n}_options", out var options) ? options : "").Split('|');
            // Missing or non-numeric fields read as 0. For "1|2|1|0|0|1|0|", field 1 gives Size
            // sort, field 2 gives descending order and field 5 marks the tab pinned.
            int Field(int at) => at < o.Length && int.TryParse(o[at], out var v) ? v : 0;
            tabs.Add(new TabSnap
            {
                Path = FromTc(path),
                Title = keys.TryGetValue($"{n}_caption", out var caption) ? caption : "",
                Pinned = Field(5) != 0,
                Sort = Field(1) switch { 1 => SortKey.Ext, 2 => SortKey.Size, 3 => SortKey.Date, _ => SortKey.Name },
                Desc = Field(2) != 0,
            });
        }
        if (tabs.Count == 0) return null;
        // An out-of-range activetab is clamped, so "7" with three tabs selects index 2; a missing
        // or non-numeric value selects 0.
        var active = keys.TryGetValue("activetab", out var a) && int.TryParse(a, out var ai) ? Math.Clamp(ai, 0, tabs.Count - 1) : 0;
        return new PanelSnap { Path = tabs[active].Path, ActiveTab = active, Tabs = tabs };
    }

    /// <summary>Значения в ansi, а не представимые в ней — в UTF-8 с меткой BOM сразу после '='.</summary>
    public static byte[] Bytes(Snapshot snapshot, Encoding? ansi = null)
    {
        ansi ??= Ansi;
        using var file = new MemoryStream();
        void Key(string key, string? value = null)
        {
            file.Write(Encoding.ASCII.GetBytes(value is null ? key : key + "="));
            if (value is not null)
            {
                var bytes = ansi.GetBytes(value);
                // A value whose ansi bytes decode back to the same string is written as it is.
                // Otherwise the UTF-8 mark and the UTF-8 bytes follow '=', which Lines detects on
                // read.
                if (ansi.GetString(bytes) == value) file.Write(bytes);
                else
                {
                    file.Write(Utf8Mark);
                    file.Write(Encoding.UTF8.GetBytes(value));
                }
            }
            file.Write("\r\n"u8);
        }

        void Write(string name, PanelSnap panel)
        {
            panel = MaskLibrary.WithTabs(panel);
            Key("[" + name + "]");
            for (var n = 0; n < panel.Tabs.Count; n++)
            {
                var tab = panel.Tabs[n];
                Key(n + "_path", ToTc(tab.Path));
                if (tab.Title.Length > 0) Key(n + "_caption", tab.Title);
                // Only sort, descending and pinned come from the tab, at the positions Panel reads
                // them; the other fields are written as fixed values.
                Key(n + "_options",
                    $"1|{tab.Sort switch { SortKey.Ext => 1, SortKey.Size => 2, SortKey.Date => 3, _ => 0 }}|{(tab.Desc ? 1 : 0)}|0|0|{(tab.Pinned ? 1 : 0)}|0|");
            }
            Key("activetab", Math.Clamp(panel.ActiveTab, 0, panel.Tabs.Count - 1).ToString());
        }

        Write("activetabs", snapshot.Left);
        // inactivetabs is written only when Right exists, so a single-panel snapshot reads back
        // with Right null.
        if (snapshot.Right is { } right) Write("inactivetabs", right);
        return file.ToArray();
    }

    private static string FromTc(string path)
    {
        if (string.Equals(path, ThisPc, StringComparison.OrdinalIgnoreCase)) return "";
        if (path.Length >= 3 && path[1] == ':' && path[2] == '\\' && char.IsAsciiLetter(path[0]))
        {
            var trimmed = path.TrimEnd('\\');
            var drive = char.ToUpperInvariant(path[0]);
            // Drive paths get an upper-case letter and lose trailing backslashes except at the
            // root: c:\Work\ becomes C:\Work, and d:\ becomes D:\.
            return drive + (trimmed.Length == 2 ? ":\\" : trimmed[1..]);
        }
        // A network path with exactly two leading backslashes loses its trailing ones, while a
        // path starting with three is returned unchanged.
        return path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\\", StringComparison.Ordinal)
            ? path.TrimEnd('\\') : path;
    }

    // A Unix path ("/home/u") has no Total Commander form and is written as it is, so it reads back unchanged.
    private static string ToTc(string path)
        => path.Length == 0 ? ThisPc : path.StartsWith("::", StringComparison.Ordinal) || path.StartsWith(@"\\\", StringComparison.Ordinal) || path.EndsWith('\\') || path.StartsWith('/') ? path : path + "\\";

    private static IEnumerable<string> Lines(byte[] bytes, Encoding ansi)
    {
        // A UTF-16 LE or UTF-8 byte order mark at the start decodes the whole file in that
        // encoding, skipping the mark.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2).Split('\n').Select(l => l.TrimEnd('\r'));
        if (bytes.AsSpan().StartsWith(Utf8Mark))
            return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split('\n').Select(l => l.TrimEnd('\r'));
        // Построчно: значение после '=' может быть в UTF-8 с меткой, остальное читается в ansi.
        var lines = new List<string>();
        var at = 0;
        while (at < bytes.Length)
        {
            var end = Array.IndexOf(bytes, (byte)'\n', at);
            if (end < 0) end = bytes.Length;
            var raw = bytes.AsSpan(at, end - at).TrimEnd((byte)'\r');
            var eq = raw.IndexOf((byte)'=');
            // Only the first '=' on a line is checked. eq + 4 skips the '=' and the three mark
            // bytes, so the key is decoded as ansi and the value as UTF-8.
            if (eq >= 0 && raw[(eq + 1)..].StartsWith(Utf8Mark))
                lines.Add(ansi.GetString(raw[..(eq + 1)]) + Encoding.UTF8.GetString(raw[(eq + 4)..]));
            else
                lines.Add(ansi.GetString(raw));
            at = end + 1;
        }
        return lines;
    }
}
