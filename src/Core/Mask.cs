using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PrivaVo.Core;

/// <summary>A mask is a set of patterns over file names, such as <c>*.tmp</c>. Several patterns may
/// share one box, separated by spaces or semicolons; each compiles into its own regex.</summary>
public static class Mask
{
    /// <summary>What <c>*.</c> means: a name without an extension. The name may begin with a dot
    /// (<c>.gitignore</c>), so the pattern is an optional dot, one or more non-dot characters, and the end.</summary>
    public const string NoExtension = @"^\.?[^.]+$";

    /// <summary>The masks compiled to regexes, one per pattern; empty patterns are skipped, so a box
    /// with no patterns gives an empty array.</summary>
    public static Regex[] Compile(string masks)
        => Compile(masks.Split([';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    public static Regex[] Compile(IEnumerable<string> masks)
    {
        var list = new List<Regex>();
        foreach (string raw in masks)
        {
            string mask = raw.Trim();
            if (mask.Length == 0) continue;
            // "*.*" matches every name, including ones with no dot, as in Windows.
            string translated = mask == "*.*" ? "^.*$"
                : mask == "*." ? NoExtension
                : "^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            list.Add(new Regex(translated, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant));
        }
        return list.ToArray();
    }

    /// <summary>Any of the compiled masks matching a name; an empty list matches nothing.</summary>
    public static bool Matches(string name, Regex[] masks)
    {
        foreach (var pattern in masks)
            if (pattern.IsMatch(name)) return true;
        return false;
    }

    /// <summary>The mask written as an rclone filter: <c>*.*</c> becomes <c>*</c>, <c>*.</c> becomes a
    /// regex for names without an extension, and everything else has rclone's special characters escaped.</summary>
    public static string ForRclone(string mask)
    {
        string m = mask.Trim();
        if (m == "*.*") return "*";
        // Double braces mark a regex section in an rclone filter; [^./] also keeps the match
        // inside one path segment.
        if (m == "*.") return @"{{\.?[^./]+}}";
        var sb = new StringBuilder();
        foreach (char ch in m)
        {
            // These characters start rclone character classes, alternations or escapes, so each is
            // escaped to stay literal.
            if (ch is '[' or '\\' or ']' or '{' or '}') sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>One walk of a directory tree comparing the compiled masks with Win32's own matching
    /// (long and short names). Returns the names only the masks match, and the names only Win32 matches.
    /// Reparse-point directories are not entered; directories that cannot be listed are skipped.</summary>
    public static (List<string> Names, List<string> Win32) Win32Mismatch(string root, IReadOnlyList<string> masks, CancellationToken cancel)
    {
        var compiled = Compile(masks);
        var win32 = new List<string>();
        // An empty short name means the file has only its long name, so it must not be tested.
        bool Windows(string name) => name.Length > 0 && win32.Exists(q => FileSystemName.MatchesWin32Expression(q, name));
        foreach (string pattern in masks)
        {
            string trimmed = pattern.Trim();
            // "*." is left out of the Win32 side, so names without an extension are compared only
            // through the compiled masks.
            if (trimmed.Length > 0 && trimmed != "*.") win32.Add(FileSystemName.TranslateWin32Expression(trimmed));
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var win32Only = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new Stack<string>();
        // The trailing backslash is trimmed so "\\*" and child names can be appended without
        // doubling it.
        folders.Push(Path.GetFullPath(root).TrimEnd('\\'));
        while (folders.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            string directory = folders.Pop();
            // Info level 0 is FindExInfoStandard, which fills the 8.3 short name; flag 2 asks for
            // larger fetch buffers.
            nint search = FindFirstFileExW(Long(directory) + "\\*", 0, out var data, 0, nint.Zero, 2);
            if (search == new nint(-1)) continue;       // no access / vanished
            try
            {
                do
                {
                    if (data.Name is "." or "..") continue;
                    // 0x10 is FILE_ATTRIBUTE_DIRECTORY and 0x400 is FILE_ATTRIBUTE_REPARSE_POINT;
                    // skipping reparse points keeps junctions and links from causing loops.
                    if ((data.Attributes & 0x10) != 0)
                    {
                        if ((data.Attributes & 0x400) == 0) folders.Push(directory + "\\" + data.Name);
                        continue;
                    }
                    bool byMasks = Matches(data.Name, compiled);
                    // Win32 matching also tries the 8.3 name, so "*.htm" can match a ".html" file
                    // through its short name; that shows up as a Win32-only name.
                    bool win = Windows(data.Name) || Windows(data.ShortName);
                    if (byMasks && !win) names.Add(data.Name);
                    else if (!byMasks && win) win32Only.Add(data.Name);
                } while (FindNextFileW(search, out data));
            }
            finally { FindClose(search); }
        }
        return (new List<string>(names), new List<string>(win32Only));
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstFileExW(string name, int infoLevel, out FindData data, int searchOp, nint filter, int flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextFileW(nint handle, out FindData data);
    [DllImport("kernel32.dll")]
    private static extern bool FindClose(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FindData
    {
        public uint Attributes;
        public uint Created1, Created2, Accessed1, Accessed2, Written1, Written2;
        public uint SizeHigh, SizeLow, Reserved0, Reserved1;
        /// <summary>
        /// MAX_PATH is 260 characters and the 8.3 short name field is 14, matching
        /// WIN32_FIND_DATAW.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string ShortName;
    }

    /// <summary>
    /// The \\?\ prefix lifts the MAX_PATH limit so deep trees can be listed; UNC shares need the
    /// \\?\UNC\ form.
    /// </summary>
    private static string Long(string path) => path.StartsWith(@"\\?\") ? path
        : path.StartsWith(@"\\") ? @"\\?\UNC\" + path[2..] : @"\\?\" + path;
}
