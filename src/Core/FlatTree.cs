namespace PrivaVo.Core;

/// <summary>Все файлы под папкой одним списком, для плоского вида, сверки и штампа времени.</summary>
public static class FlatTree
{
    /// <summary>Каждый файл под <paramref name="root"/>: путь относительно корня и сам файл. Ссылки на папки не проходятся, нечитаемые папки пропускаются.</summary>
    public static IEnumerable<(string, FileInfo)> Walk(string root, bool showHidden, CancellationToken cancel)
    {
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = showHidden ? 0 : FileAttributes.Hidden | FileAttributes.System,
        };
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            List<FileSystemInfo> entries;
            try { entries = dir.EnumerateFileSystemInfos("*", options).ToList(); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                if (entry is FileInfo file) yield return (Path.GetRelativePath(root, file.FullName), file);
                else if (entry is DirectoryInfo sub && !FolderSize.IsLink(sub)) pending.Push(sub);
            }
        }
    }

    /// <summary>Не больше <paramref name="limit"/> файлов; флаг — прошёл ли обход целиком.</summary>
    public static (List<(string, FileInfo)>, bool) Files(string root, bool showHidden, CancellationToken cancel, int limit)
    {
        var list = new List<(string, FileInfo)>();
        foreach (var item in Walk(root, showHidden, cancel))
        {
            if (list.Count >= limit) return (list, false);
            list.Add(item);
        }
        return (list, true);
    }
}
