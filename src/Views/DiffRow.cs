/*
 * Wraps one DiffEntry as a row of the comparison list, exposing display strings and sort keys
 * computed on every read from the entry's two sides, its kind and its content state. Text goes
 * through Lang.T and Lang.F. Refresh raises PropertyChanged for KindText and Tone only, so bound
 * views update just those two after the entry's content check changes.
 */
using System.ComponentModel;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>
/// Обёртка DiffEntry для списка сравнения.
/// </summary>
public sealed class DiffRow : INotifyPropertyChanged
{
    public DiffEntry Entry { get; }

    public DiffRow(DiffEntry entry) { Entry = entry; }

    /// <summary>
    /// A trailing separator is added when either side is a directory, so a file-versus-folder row
    /// shows one too.
    /// </summary>
    public string Object => Entry.Rel
        + (Entry.Left.IsDir || Entry.Right.IsDir ? Path.DirectorySeparatorChar.ToString() : "");
    /// <summary>
    /// A failed row reports neither side, even when one exists.
    /// </summary>
    public bool HasLeft => Entry.Left.Exists && Entry.Kind != DiffKind.Failed;
    public bool HasRight => Entry.Right.Exists && Entry.Kind != DiffKind.Failed;

    public string LeftText => SideText(Entry.Left);
    public string RightText => SideText(Entry.Right);

    /// <summary>Ключи для сортировки колонок даты/типа.</summary>
    public long LeftKey => Entry.Left.Exists
        ? (Entry.Left.Modified is { } a ? a.Ticks : 0) : -1;
    /// <summary>
    /// Keys are -1 for a missing side, 0 for an existing side with no time, and ticks otherwise, so
    /// missing sorts before undated, which sorts before dated.
    /// </summary>
    public long RightKey => Entry.Right.Exists
        ? (Entry.Right.Modified is { } b ? b.Ticks : 0) : -1;
    /// <summary>
    /// Kind times ten plus content: kind 2 with content 1 gives 21.
    /// </summary>
    public int KindKey => (int)Entry.Kind * 10 + (int)Entry.Content;

    /// <summary>Софт-tone для DataGrid-стилей: left/right/warn/error/ok.</summary>
    public string Tone => Entry.Kind == DiffKind.Failed || Entry.Content == ContentState.Failed ? "error"
        : Entry.Content == ContentState.Differs ? "warn"
        : Entry.Kind is DiffKind.OnlyLeft or DiffKind.LeftNewer ? "left"
        : Entry.Kind is DiffKind.OnlyRight or DiffKind.RightNewer ? "right"
        : Entry.Content == ContentState.Same ? "ok" : "";

    public string KindText
    {
        get
        {
            string kind = Entry.Kind switch
            {
                DiffKind.OnlyLeft => Lang.T("только слева"),
                DiffKind.OnlyRight => Lang.T("только справа"),
                DiffKind.LeftNewer => Lang.T("слева новый"),
                DiffKind.RightNewer => Lang.T("справа новый"),
                DiffKind.SizeDiffers => Lang.T("другой размер"),
                DiffKind.TypeDiffers => Lang.T("файл и папка"),
                // Метаданные совпали, но содержимое может отличаться.
                DiffKind.Same => Entry.Content == ContentState.Differs
                    ? Lang.T("другие байты") : Lang.T("совпадает"),
                _ => Lang.F("ошибка: {0}", Entry.Error),
            };
            // The suffix appears only when the content was hashed or the hash failed.
            var suffix = Entry.Content switch
            {
                ContentState.Same => " · BLAKE3 ✓",
                ContentState.Differs => " · BLAKE3 ✗",
                ContentState.Failed => " · BLAKE3 ? " + Entry.ContentError,
                _ => "",
            };
            return kind + suffix;
        }
    }

    private static string SideText(DiffSide side)
    {
        if (!side.Exists)
            return "—";
        var when = side.Modified?.ToString("dd.MM.yyyy HH:mm") ?? "";
        // A folder with no counted files and no size shows only the label, and its time is never
        // shown.
        if (side.IsDir)
            return side.Files <= 0 && side.Size <= 0
                ? Lang.T("папка")
                : Lang.F("папка · {0} файл. · {1}", side.Files, Format.Size(side.Size));
        // An undated file still shows the " · " separator before its size.
        return when + " · " + Format.Size(side.Size);
    }

    /// <summary>Пересчитать текст вида и оттенок строки.</summary>
    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new(nameof(KindText)));
        PropertyChanged?.Invoke(this, new(nameof(Tone)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
