/*
 * Keeps the mask library. Built-in families come from a groups file in the config folder. User
 * sets, saved panel snapshots and pin keys are stored together in one JSON file under the history
 * folder. Load fills a new instance, and each editing method changes the lists in place and then
 * calls Save. Masks and selections live in MaskCache, so their pins and imports go through that
 * cache instead of Pins. Items flattens everything into a list with headers, keyed by prefixes
 * such as "snap:", "set:", "group:", "age:", "mask:" and "sel:", and TogglePin takes those keys
 * back.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PrivaVo.Core;

/// <summary>
/// Библиотека масок: готовые семейства групп, свои наборы, сохранённые панели и закрепления.
/// Окну нужен только ответ «да/нет», чтобы рисовать закрепку.
/// </summary>
public sealed class MaskLibrary
{
    /// <summary>
    /// The shape of library.json: only user data is stored here, and families are never written by
    /// Save.
    /// </summary>
    private sealed class UserPart
    {
        public List<MaskSet> Sets { get; set; } = [];
        public List<Snapshot> Snapshots { get; set; } = [];
        public List<string> Pins { get; set; } = [];
    }

    /// <summary>Каталог готовых групп масок.</summary>
    private sealed class GroupsFile
    {
        public List<MaskFamily> Families { get; set; } = [];
    }

    /// <summary>
    /// Raised after a successful Save and whenever MaskCache raises its own Changed.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Replaced only by Load from the groups file.
    /// </summary>
    public List<MaskFamily> Families { get; private set; } = [];
    public List<MaskSet> Sets { get; set; } = [];
    public List<Snapshot> Snapshots { get; set; } = [];
    public List<string> Pins { get; set; } = [];

    /// <summary>
    /// Shared for reading and writing: names are written in camelCase, and reading ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static string ConfigDir => Path.Combine(Paths.App, "config");
    /// <summary>
    /// User data goes under Paths.History, apart from the built-in groups file in ConfigDir.
    /// </summary>
    private static string UserFile => Path.Combine(Paths.History, "library.json");

    /// <summary>Готовые семейства масок из файла групп; пустой файл даёт пустой список.</summary>
    public static List<MaskFamily> ReadGroups(string file) =>
        JsonSerializer.Deserialize<GroupsFile>(File.ReadAllText(file), Json)?.Families ?? [];

    /// <summary>
    /// Fixed id of the auto-saved snapshot: SaveLatest replaces the entry with this id, and
    /// RenameSnapshot turns it into an ordinary one.
    /// </summary>
    public const string LatestId = "latest";

    public static MaskLibrary Load()
    {
        var lib = new MaskLibrary();
        // Each source is read in its own try, so a broken groups file does not stop user data from
        // loading, and the reverse; a failed part keeps its empty lists.
        try
        {
            var groups = Path.Combine(ConfigDir, "mask-groups.json");
            if (File.Exists(groups)) lib.Families = ReadGroups(groups);
        }
        catch { }
        try
        {
            var user = SafeFile.Read<UserPart>(UserFile, Json);
            // When the read gives null, the empty default lists stay.
            if (user != null)
            {
                lib.Sets = user.Sets;
                lib.Snapshots = user.Snapshots;
                lib.Pins = user.Pins;
            }
        }
        catch { }
        return lib;
    }


    public void Save()
    {
        // The live lists are handed over as they are, so the file holds the state at the moment of
        // the call.
        var user = new UserPart { Sets = Sets, Snapshots = Snapshots, Pins = Pins };
        // Changed fires only when SafeFile.Write reports success, so listeners are not refreshed
        // after a failed write.
        if (SafeFile.Write(UserFile, JsonSerializer.Serialize(user, Json))) Changed?.Invoke();
    }

    /// <summary>
    /// Each instance subscribes to the static MaskCache.Changed, and the handler is never removed.
    /// </summary>
    public MaskLibrary()
    {
        // Недавние наборы живут в MaskCache, но в списке показываются тоже - обновлять его общим сигналом.
        MaskCache.Changed += () => Changed?.Invoke();
    }

    /// <param name="key">ключ элемента из Items(): «set:»/«snap:» + id или «mask:/sel:»+содержимое.</param>
    public void TogglePin(string key)
    {
        // The text after the five-character prefix must equal a cache entry exactly. The pin is
        // flipped by recording the mask again with the opposite flag, so Pins is not touched and
        // Save is not called.
        if (key.StartsWith("mask:"))
        {
            var entry = MaskCache.Masks().FirstOrDefault(e => e.Text == key[5..]);
            if (entry != null) MaskCache.RecordMask(entry.Text, pinned: !entry.Pinned);
            return;
        }
        if (key.StartsWith("sel:"))
        {
            // Keys are rebuilt with SelKey for each cached selection and compared whole.
            var entry = MaskCache.Selections().FirstOrDefault(e => SelKey(e) == key);
            if (entry != null) MaskCache.RecordSelection(entry.Include, entry.Exclude, pinned: !entry.Pinned);
            return;
        }
        // Any other key toggles membership: a successful Remove means it was pinned, otherwise it
        // is appended. The append order sets the order of the pinned section in Items. For
        // example, pinning "set:a" and then "group:b" lists set:a first.
        if (!Pins.Remove(key)) Pins.Add(key);
        Save();
    }

    private static string SelKey(MaskCache.SelectionEntry e) => "sel:" + string.Join(",", e.Include) + "|" + string.Join(",", e.Exclude);

    /// <summary>
    /// Group ids must be unique across all families, because ToDictionary throws on a repeated key.
    /// </summary>
    private Dictionary<string, List<string>> GroupMasks() =>
        Families.SelectMany(f => f.Groups).ToDictionary(g => g.Id, g => g.Masks);

    private string GroupTitle(string item)
    {
        if (item.StartsWith("@group:"))
        {
            var id = item[7..];
            foreach (var f in Families)
            {
                var g = f.Groups.FirstOrDefault(g => g.Id == id);
                if (g != null) return g.Title;
            }
            return item;
        }
        return item.StartsWith("*.") ? item[1..] : item;
    }


    // ---------- снимки ----------

    public void AddSnapshot(Snapshot snapshot)
    {
        // Inserted at the front, so the newest snapshot comes first among the saved panels.
        Snapshots.Insert(0, snapshot);
        Save();
    }

    public void OverwriteSnapshot(string id, Snapshot now)
    {
        // Only Left and Right are replaced, so the id, name, pin and position stay. An unknown id
        // changes nothing and saves nothing.
        var s = Snapshots.FirstOrDefault(s => s.Id == id);
        if (s == null) return;
        s.Left = now.Left;
        s.Right = now.Right;
        Save();
    }

    /// <summary>
    /// Память о «до сих пор я работал так»: элемент с фиксированным id, который
    /// перезаписывается при каждом сохранении.
    /// </summary>
    public void SaveLatest(PanelSnap left, PanelSnap? right)
    {
        var latest = new Snapshot { Id = LatestId, Name = "Latest", Left = left, Right = right };
        int i = Snapshots.FindIndex(s => s.Id == LatestId);
        // An existing Latest is replaced in place and keeps its position; the first one is
        // inserted at the front.
        if (i >= 0) Snapshots[i] = latest;
        else Snapshots.Insert(0, latest);
        Save();
    }

    public void RenameSnapshot(string id, string name)
    {
        var s = Snapshots.FirstOrDefault(s => s.Id == id);
        // An unknown id or an empty name leaves everything unchanged and unsaved.
        if (s == null || name.Length == 0) return;
        s.Name = name;
        // Особый пункт особый только пока у него фиксированный id: переименованный
        // должен вести себя именно как обычный и больше не перезаписываться.
        if (id == LatestId)
        {
            // The new id is the first 8 hex characters of a GUID. The pin moves to the new key, so
            // a pinned Latest stays pinned after renaming, and the next SaveLatest adds a fresh
            // Latest at the front.
            s.Id = Guid.NewGuid().ToString("N")[..8];
            if (Pins.Remove("snap:" + LatestId)) Pins.Add("snap:" + s.Id);
        }
        Save();
    }

    public void RemoveSnapshot(string id)
    {
        Snapshots.RemoveAll(s => s.Id == id);
        // The pin is dropped as well, so no key for a removed snapshot is left in Pins.
        Pins.Remove("snap:" + id);
        Save();
    }

    // ---------- Перенос ----------

    public LibraryFile Export() =>
        new() { Sets = Sets, Snapshots = Snapshots, Pins = Pins, Masks = MaskCache.Masks(), Selections = MaskCache.Selections() };

    /// <summary>Разбирает выбранный файл: файл вкладок Total Commander или наш JSON.</summary>
    public static (Snapshot Snapshot, int Groups) ReadSnapshot(string path)
    {
        // A Total Commander tabs file counts as one snapshot.
        if (TcTabs.Is(path)) return (TcTabs.Read(path), 1);
        var file = JsonSerializer.Deserialize<LibraryFile>(File.ReadAllText(path), Json);
        // A failed parse (null) and a missing or different Program marker both end here.
        if (file?.Program != "PrivaVo") throw new InvalidDataException(Lang.T("это не файл PrivaVo"));
        if (file.Snapshots.Count == 0) throw new InvalidDataException(Lang.T("в файле нет сохранённых панелей"));
        // Only the first snapshot is returned, together with how many the file holds.
        return (file.Snapshots[0], file.Snapshots.Count);
    }

    // Записи без вкладок получают одну вкладку с их единственным местом.
    public static PanelSnap WithTabs(PanelSnap snap) => snap.Tabs is { Count: > 0 } ? snap : new PanelSnap
    {
        Path = snap.Path, Marked = snap.Marked, NameOnly = snap.NameOnly, ActiveTab = 0,
        Tabs = [new TabSnap { Path = snap.Path, Marked = [.. snap.Marked], NameOnly = snap.NameOnly }],
    };

    /// <summary>Левая и правая панели в одну: вкладки правой встают за левыми, текущей остаётся вкладка левой.</summary>
    public static PanelSnap Merged(Snapshot snapshot)
    {
        // Makes sure the left panel has at least one tab.
        var left = WithTabs(snapshot.Left);
        if (snapshot.Right is not { } right) return left;
        // The right panel's tabs are appended after the left's, so the left's ActiveTab index
        // still points at the same tab. For example, 2 left tabs with ActiveTab 1 plus 3 right
        // tabs give 5 tabs with ActiveTab 1.
        return new PanelSnap
        {
            Path = left.Path, Marked = left.Marked, NameOnly = left.NameOnly, ActiveTab = left.ActiveTab,
            Tabs = [.. left.Tabs, .. WithTabs(right).Tabs],
        };
    }

    public static void WriteFile(string path, LibraryFile file)
    {
        // Sets the marker on the caller's object before writing, which is what ReadSnapshot and
        // Import check for.
        file.Program = "PrivaVo";
        File.WriteAllText(path, JsonSerializer.Serialize(file, Json));
    }

    // Наборы считаются равными по id или по имени и составу, снимки панелей - по id,
    // а маски и выборки складываются через MaskCache.

    public ImportResult Import(string path)
    {
        if (TcTabs.Is(path))
        {
            // Файл вкладок Total Commander даёт один снимок панелей.
            var tab = TcTabs.Read(path);
            // Deduplicated by id only. A new snapshot goes to the end, unlike AddSnapshot, and the
            // result counts it as one snapshot.
            if (Snapshots.Any(s => s.Id == tab.Id)) return new(0, 0, 0, 0);
            Snapshots.Add(tab);
            Save();
            return new(0, 1, 0, 0);
        }

        var file = JsonSerializer.Deserialize<LibraryFile>(File.ReadAllText(path), Json);
        // Same marker check as ReadSnapshot, but a file without snapshots is accepted here.
        if (file?.Program != "PrivaVo") throw new InvalidDataException(Lang.T("это не файл PrivaVo"));

        int sets = 0, snaps = 0;
        foreach (var set in file.Sets)
        {
            // A set is skipped when its id matches, or when both its name and its masks in the
            // same order match. The same name with ["*.png","*.jpg"] against ["*.jpg","*.png"] is
            // still added.
            if (Sets.Any(s => s.Id == set.Id || (s.Name == set.Name && s.Masks.SequenceEqual(set.Masks)))) continue;
            Sets.Add(set);
            sets++;
        }
        foreach (var snap in file.Snapshots)
        {
            // Snapshots are compared by id only, so equal content under another id is added again.
            if (Snapshots.Any(s => s.Id == snap.Id)) continue;
            Snapshots.Add(snap);
            snaps++;
        }
        foreach (var pin in file.Pins)
        {
            // Pins are merged without duplicates, even for keys with no item here; Items shows
            // only pins that resolve in byKey.
            if (!Pins.Contains(pin)) Pins.Add(pin);
        }
        var (masks, selections) = MaskCache.Merge(file.Masks, file.Selections);
        // Saves even when nothing new was added.
        Save();
        return new(sets, snaps, masks, selections);
    }

    /// <summary>
    /// Все пункты списка: закреплённое наверху, затем сохранённые панели, свои наборы,
    /// маски по времени и готовые семейства.
    /// </summary>
    public List<LibraryItem> Items()
    {
        List<LibraryItem> items = [];
        // Each item is built once and looked up by key, so a pinned item is the same object in the
        // pinned section and in its own section.
        var byKey = new Dictionary<string, LibraryItem>();
        foreach (var s in Snapshots)
        {
            byKey["snap:" + s.Id] = new LibraryItem
            {
                Key = "snap:" + s.Id, Title = Lang.T(s.Name),
                Detail = Lang.T(s.IsPair ? "обе панели" : "панель"),
                Snapshot = s, Pinned = Pins.Contains("snap:" + s.Id),
            };
        }
        foreach (var s in Sets)
        {
            byKey["set:" + s.Id] = new LibraryItem
            {
                Key = "set:" + s.Id, Title = s.Name, Detail = string.Join(" ", s.Masks),
                Masks = [.. s.Masks], Pinned = Pins.Contains("set:" + s.Id),
            };
        }

        var groups = GroupMasks();
        var mySets = new List<LibraryItem>();
        // Cache masks and selections carry their pin flag from MaskCache rather than from Pins, so
        // they are collected apart in mySets.
        foreach (var entry in MaskCache.Masks())
        {
            mySets.Add(new LibraryItem
            {
                Key = "mask:" + entry.Text, Title = entry.Text, Detail = Lang.T("маски"),
                Masks = [.. MaskText.NormalizeTokens(entry.Text)], Pinned = entry.Pinned,
            });
        }
        foreach (var entry in MaskCache.Selections())
        {
            mySets.Add(new LibraryItem
            {
                Key = SelKey(entry), Title = MaskCache.SelectionLabel(entry.Include, entry.Exclude, GroupTitle),
                Detail = Lang.T("набор расширений"), Masks = [.. MaskText.Effective(entry.Include, entry.Exclude, groups)],
                Pinned = entry.Pinned, Selection = entry,
            });
        }
        foreach (var g in Families.SelectMany(f => f.Groups)) byKey["group:" + g.Id] = new LibraryItem
        {
            Key = "group:" + g.Id, Title = g.Title,
            Detail = string.Join(" ", g.Masks.Take(6)) + (g.Masks.Count > 6 ? " …" : ""),
            Masks = [.. g.Masks], Pinned = Pins.Contains("group:" + g.Id),
        };
        // Маски свежести: тот же смысл, что и у цвета «не старше …», только подходят
        // и к фильтру панели.
        var builtins = new List<LibraryItem>
        {
            new() { Key = "age:hour", Title = Lang.T("Изменены за час"), Detail = Lang.T("не старше часа — как цвет «не старше 1 часа»"), Masks = ["@age:hour"] },
            new() { Key = "age:day", Title = Lang.T("Изменены за сутки"), Detail = Lang.T("сегодня и вчера — как цвет «не старше 1 дня»"), Masks = ["@age:day"] },
            new() { Key = "age:week", Title = Lang.T("Изменены за неделю"), Detail = Lang.T("последние семь дней — как цвет «не старше 1 недели»"), Masks = ["@age:week"] },
        };
        // The output uses these copies, which carry Pinned from Pins; the builtins list entries
        // themselves stay unpinned.
        foreach (var b in builtins) byKey[b.Key] = new LibraryItem
        {
            Key = b.Key, Title = b.Title, Detail = b.Detail, Masks = b.Masks, Pinned = Pins.Contains(b.Key),
        };

        // Cache entries come first in cache order, then Pins in their stored order. A pin whose
        // key is unknown, such as a deleted set or a group missing from the config, is left out of
        // the view but stays in Pins.
        var pinned = mySets.Where(i => i.Pinned).Concat(Pins.Where(byKey.ContainsKey).Select(k => byKey[k])).ToList();
        if (pinned.Count > 0)
        {
            items.Add(new LibraryItem { IsHeader = true, Title = Lang.T("ЗАКРЕПЛЁННОЕ") });
            items.AddRange(pinned);
        }
        if (Snapshots.Count > 0)
        {
            items.Add(new LibraryItem { IsHeader = true, Title = Lang.T("СОХРАНЁННЫЕ ПАНЕЛИ") });
            items.AddRange(Snapshots.Select(s => byKey["snap:" + s.Id]));
        }
        // The section appears when there are either user sets or cache entries.
        if (Sets.Count + mySets.Count > 0)
        {
            items.Add(new LibraryItem { IsHeader = true, Title = Lang.T("СВОИ НАБОРЫ") });
            items.AddRange(Sets.Select(s => byKey["set:" + s.Id]));
            items.AddRange(mySets);
        }
        // This header is always added, since the three age items always exist.
        items.Add(new LibraryItem { IsHeader = true, Title = Lang.T("ПО ВРЕМЕНИ") });
        items.AddRange(builtins.Select(b => byKey[b.Key]));
        foreach (var family in Families)
        {
            // Every family gets its own header, upper-cased with invariant rules, even when it has
            // no groups.
            items.Add(new LibraryItem { IsHeader = true, Title = family.Title.ToUpperInvariant() });
            items.AddRange(family.Groups.Select(g => byKey["group:" + g.Id]));
        }
        return items;
    }
}
