namespace PrivaVo.Core;

/// <summary>Индекс фильтра: какие папки под корнем держат подходящие файлы и сколько эти файлы весят.
/// Строится в фоне один раз на корень и набор масок и годится для всех папок под корнем.</summary>
public sealed class FilterIndex
{
    readonly Dictionary<string, long> _dirs = new(StringComparer.OrdinalIgnoreCase);
    string _root = "";

    /// <summary>Корень и маски, для которых построен индекс (см. <see cref="KeyOf"/>).</summary>
    public string Key { get; private set; } = "";

    /// <summary>Подходящих файлов под корнем.</summary>
    public int Files { get; private set; }

    public static string KeyOf(string path, IEnumerable<string> masks) => path + "|" + string.Join(";", masks);

    /// <summary>Папка — сам корень индекса или лежит под ним.</summary>
    public bool Covers(string path) => PathGuard.Inside(path, _root);

    /// <summary>Есть ли в папке (на любой глубине) подходящие файлы; size — их общий вес.</summary>
    public bool Holds(string dir, out long size) => _dirs.TryGetValue(Path.TrimEndingDirectorySeparator(dir), out size);

    /// <summary>Обходит дерево под path; progress получает число просмотренных файлов.</summary>
    public static Task<FilterIndex> BuildAsync(string path, IReadOnlyList<string> masks, Action<int> progress, CancellationToken cancel) =>
        Task.Run(() =>
        {
            var index = new FilterIndex { _root = path, Key = KeyOf(path, masks) };
            var filter = FileFilter.From(masks);
            var root = Path.TrimEndingDirectorySeparator(path);
            int seen = 0;
            foreach (var (_, file) in FlatTree.Walk(path, Listing.ShowHidden, cancel))
            {
                if (++seen % 1000 == 0) progress(seen);
                if (filter != null && !filter.Passes(file.Name, file.LastWriteTime)) continue;
                index.Files++;
                // вес файла ложится на каждую папку между ним и корнем
                for (var dir = file.DirectoryName; dir != null && dir.Length > root.Length; dir = Path.GetDirectoryName(dir))
                    index._dirs[dir] = index._dirs.GetValueOrDefault(dir) + file.Length;
            }
            return index;
        }, cancel);
}
