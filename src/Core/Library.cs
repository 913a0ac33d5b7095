/*
 * Data shapes for a JSON library file: mask groups and families with Russian and English titles,
 * saved mask sets, panel and tab snapshots, and the file root that bundles them with pins and the
 * two MaskCache histories. Properties marked JsonIgnore are worked out from stored fields on each
 * read and are never serialized.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivaVo.Core;

public sealed class MaskGroup
{
    public string Id { get; set; } = "";
    public string Ru { get; set; } = "";
    public string En { get; set; } = "";
    public List<string> Masks { get; set; } = new();

    [JsonIgnore]
    public string Title => Lang.Code=="ru" || En.Length==0 ? Ru : En;
}

public sealed class MaskFamily
{
    public string Id { get; set; } = "";
    public string Ru { get; set; } = "";
    public string En { get; set; } = "";
    public string ShortRu { get; set; } = "";
    public string ShortEn { get; set; } = "";
    public List<MaskGroup> Groups { get; set; } = new();

    [JsonIgnore]
    public string Title => Lang.Code=="ru" ? Ru : Lang.T(Ru) is {} value && value!=Ru ? value : En.Length>0 ? En : Ru;

    [JsonIgnore]
    public string ShortTitle => ShortRu.Length==0 ? Title :
        Lang.Code=="ru" ? ShortRu : Lang.T(ShortRu) is {} value && value!=ShortRu ? value : ShortEn.Length>0 ? ShortEn : ShortRu;
}

public sealed class MaskSet
{
    /// <summary>
    /// Takes the first 8 of the 32 hex digits that a new GUID gives in "N" format, so each new set
    /// gets a short random id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public List<string> Masks { get; set; } = new();
}

public sealed class PanelSnap
{
    public string Path { get; set; } = "";
    public bool NameOnly { get; set; }
    public List<string> Marked { get; set; } = new();
    public List<TabSnap>? Tabs { get; set; }
    public int ActiveTab { get; set; }
}

public sealed class TabSnap
{
    public string Path { get; set; } = "";
    public bool NameOnly { get; set; }
    public SortKey Sort { get; set; }
    public bool Desc { get; set; }
    public bool Pinned { get; set; }
    public bool ShowDrive { get; set; }
    public List<string> Marked { get; set; } = new();
    public string Title { get; set; } = "";
    public List<string> Filter { get; set; } = new();
    public string FilterTitle { get; set; } = "";
    public string Marker { get; set; } = "";
}

public sealed class Snapshot
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public PanelSnap Left { get; set; } = new();
    /// <summary>
    /// A null Right marks a single-panel snapshot; IsPair is derived from it.
    /// </summary>
    public PanelSnap? Right { get; set; }
    [JsonIgnore]
    public bool IsPair => Right is not null;
}

public sealed class LibraryFile
{
    public const string Mark = "PrivaVo";
    public string Program { get; set; } = "";
    public int Format { get; set; } = 1;
    public List<MaskSet> Sets { get; set; } = new();
    public List<Snapshot> Snapshots { get; set; } = new();
    public List<string> Pins { get; set; } = new();
    /// <summary>
    /// These reuse MaskCache's entry types, so exported entries keep that class's snake_case JSON
    /// property names.
    /// </summary>
    public List<MaskCache.MaskEntry> Masks { get; set; } = new();
    public List<MaskCache.SelectionEntry> Selections { get; set; } = new();
}

/// <summary>
/// Per-category counts reported after an import.
/// </summary>
public readonly record struct ImportResult(int Sets, int Snapshots, int Masks, int Selections);

public sealed class LibraryItem
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string[] Masks { get; init; } = Array.Empty<string>();
    public bool IsHeader { get; init; }
    public bool Pinned { get; init; }
    /// <summary>
    /// Header rows can never be pinned, and only rows that carry a Snapshot are editable.
    /// </summary>
    public bool CanPin => !IsHeader;
    public string Star => Pinned ? "★" : "☆";
    public Snapshot? Snapshot { get; init; }
    public bool CanEdit => Snapshot is not null;
    public MaskCache.SelectionEntry? Selection { get; init; }
}
