using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PrivaVo.Core;

/// <summary>
/// Проверка общего пути до записи. Подставленные диски и ссылки дают одной
/// папке разные имена, и строковое сравнение путает источник с приёмником.
/// </summary>
public static class PathGuard
{
    private const uint FILE_READ_ATTRIBUTES = 0x80;
    private const uint SHARE_ALL = 0x7;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle handle, StringBuilder path, uint length, uint flags);

    /// <summary>Реальное расположение точки, где бы она ни была написана.</summary>
    public static string RealPath(string path)
    {
        string full = Path.GetFullPath(path).TrimEnd('\\', '/');
        // "C:" alone means the current folder on that drive, so the root slash is put back after
        // trimming.
        if (full.Length == 2 && full[1] == ':') full += '\\';

        if (!OperatingSystem.IsWindows()) return full;

        // Несуществующую папку придумает любая буква, поэтому сначала
        // снимем с пути хвост, которого нет, и спросим у Windows ту часть,
        // что реально есть на диске.
        var missing = new Stack<string>();
        var probe = full;
        // Only the part of the path that exists can be resolved, so the missing names are peeled
        // off one by one. A root that does not exist stops the climb and the path is returned only
        // normalised.
        while (!Directory.Exists(probe) && !File.Exists(probe))
        {
            var parent = Path.GetDirectoryName(probe);
            if (parent is null) return full;
            missing.Push(Path.GetFileName(probe));
            probe = parent;
        }

        var real = Resolve(probe) ?? probe;
        // A stack enumerates in last-pushed order, so the names go back on outermost first. For
        // C:\x\a\b with only C:\x present, b is pushed, then a, and they are re-added as a, then
        // b.
        foreach (var part in missing) real = Path.Combine(real, part);
        var result = real.TrimEnd('\\', '/');
        // A bare drive keeps its slash, so "C:" becomes "C:\" as GetFullPath would write it, while
        // any other path loses its trailing separator.
        return result is { Length: 2 } && result[1] == ':' ? result + '\\' : result.TrimEnd('\\', '/');
    }

    private static string? Resolve(string existing)
    {
        try
        {
            // Backup semantics lets CreateFile open folders as well as files. Read-attributes
            // access with all sharing avoids locking out other users of the item.
            using var handle = CreateFileW(
                existing, FILE_READ_ATTRIBUTES, SHARE_ALL,
                nint.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, nint.Zero);
            if (handle.IsInvalid) return null;
            var buffer = new StringBuilder(1024);
            uint got = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            if (got == 0) return null;
            // When the buffer is too small, the return value is the needed size including the
            // terminator, and the call is made again with a buffer that large.
            if (got > buffer.Capacity)
            {
                buffer = new StringBuilder((int)got + 1);
                got = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
                if (got == 0) return null;
            }
            string path = buffer.ToString();
            // The final path comes with the \\?\ prefix. For example, \\?\UNC\srv\share becomes
            // \\srv\share and \\?\D:\x becomes D:\x, so results compare with ordinary paths.
            if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
                return @"\\" + path[8..];
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
                return path[4..];
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Лежит ли <paramref name="child"/> внутри <paramref name="parent"/>
    /// (само по себе — да).
    /// </summary>
    public static bool Inside(string child, string parent)
    {
        // Both sides end in a single separator so that D:\ab is not taken as inside D:\a. Equal paths
        // count as inside.
        string c = RealPath(child).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        string p = RealPath(parent).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Один и тот же путь, даже если написан по-разному.</summary>
    public static bool Same(string a, string b) =>
        string.Equals(RealPath(a).TrimEnd('\\'), RealPath(b).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Почему не выйдет назвать <paramref name="to"/> приёмником для
    /// <paramref name="from"/>, или null если пара безопасная.
    /// Пустая область подставляет всё дерево целиком.
    /// </summary>
    public static string? Problem(
        string from, string to,
        IEnumerable<(string Path, bool IsDir)> scope, bool mirror)
    {
        // Equal paths are reported first with their own message, because Inside would also accept
        // them and give a less exact reason.
        if (Same(from, to)) return "источник и приёмник совпадают";

        var areas = scope.ToList();
        // With an empty scope the whole trees are compared. Otherwise only directory entries are
        // checked, each joined under both roots, and file entries are skipped.
        var pairs = areas.Count == 0
            ? [(from, to)]
            : areas.Where(s => s.IsDir)
                   .Select(s => (Path.Combine(from, s.Path), Path.Combine(to, s.Path))).ToList();

        foreach (var (src, dst) in pairs)
        {
            if (Inside(dst, src))
                return Lang.F("приёмник внутри источника: {0} лежит в {1}",
                    RealPath(dst), RealPath(src));
            // Only a mirror deletes extra items from the destination, so a source inside the
            // destination matters only then.
            if (mirror && Inside(src, dst))
                return Lang.F("источник внутри приёмника: зеркало удалило бы {0} как лишнее",
                    RealPath(src));
        }
        return null;
    }
}
