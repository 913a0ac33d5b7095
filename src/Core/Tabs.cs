using System.Text.Json.Serialization;

namespace PrivaVo.Core;

/// <summary>Вкладка панели: куда встала и как показывать.</summary>
public sealed class TabState
{
    public string Path { get; set; } = "";
    public SortKey Sort { get; set; }
    public bool Desc { get; set; }
    public bool NameOnly { get; set; }
    public string Title { get; set; } = "";

    /// <summary>Закреплённая вкладка.</summary>
    public bool Pinned { get; set; }

    /// <summary>Цветная закладка вкладки; пустая строка — без закладки.</summary>
    public string Marker { get; set; } = "";
    public List<string> Filter { get; set; } = new();
    public string FilterTitle { get; set; } = "";

    /// <summary>Показывать колонку «Диск» в списке вкладки.</summary>
    public bool ShowDrive { get; set; }

    /// <summary>Помеченные строки вкладки; в файл не сохраняются.</summary>
    [JsonIgnore] public HashSet<string> Marked { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Flat, Search and Found describe what the tab shows right now; they are runtime-only and not
    /// saved.
    /// </summary>
    [JsonIgnore] public bool Flat { get; set; }
    [JsonIgnore] public bool Search { get; set; }
    [JsonIgnore] public List<Found>? Found { get; set; }

    /// <summary>Архив, открытый во вкладке.</summary>
    [JsonIgnore] public ArchiveIndex? Archive { get; set; }

    [JsonIgnore] public string ArchiveDir { get; set; } = "";

    /// <summary>История вкладки: не сохраняется и при копировании вкладки не переносится.</summary>
    [JsonIgnore] public List<string> Back { get; } = new();
    [JsonIgnore] public List<string> Forward { get; } = new();

    /// <summary>
    /// Only saved settings and marks are copied. Flat, Search, Found, the archive and its folder
    /// stay behind, so the copy opens as a plain folder tab.
    /// </summary>
    public TabState Clone()
    {
        TabState s = new()
        {
            Path = Path, Sort = Sort, Desc = Desc, NameOnly = NameOnly,
            Title = Title, Pinned = Pinned, Filter = new(Filter), FilterTitle = FilterTitle,
            ShowDrive = ShowDrive, Marker = Marker,
        };
        // пометки переносятся только для вкладки без архива
        if (Archive is null) foreach (string m in Marked) s.Marked.Add(m);
        return s;
    }
}

/// <summary>Вкладки одной панели вместе с памятью пути по дискам; сохраняется целиком.</summary>
public sealed class PanelState
{
    public List<TabState> Tabs { get; set; } = new();
    /// <summary>
    /// Index into Tabs; nothing here keeps it within the list's range.
    /// </summary>
    public int ActiveTab { get; set; }
    /// <summary>
    /// Keys are compared ignoring case, so drive names differing only in case share one remembered
    /// path.
    /// </summary>
    public Dictionary<string, string> DriveMemory { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Порядок строк; число сохраняется в library.json.</summary>
public enum SortKey { Name, Ext, Size, Date }
