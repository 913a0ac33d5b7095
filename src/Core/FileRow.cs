using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;

namespace PrivaVo.Core;

/// <summary>Строка панели: файл, папка, «..» или диск. Отметка и вес папки меняются на живых строках, поэтому строка сообщает о них.</summary>
public sealed class FileRow : INotifyPropertyChanged
{
    /// <summary>Имя; в плоском виде — путь относительно корня.</summary>
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDir { get; set; }
    public bool IsUp { get; set; }
    public bool IsDrive { get; set; }
    /// <summary>Размер файла; у папки -1.</summary>
    public long Size { get; set; } = -1;
    public DateTime? Modified { get; set; }
    public string Display { get; set; } = "";
    public IBrush? Colour { get; set; }

    bool _checked;
    public bool Checked { get => _checked; set => Set(ref _checked, value); }

    long? _dirSize;
    /// <summary>Посчитанный вес папки; null — ещё не считали.</summary>
    public long? DirSize
    {
        get => _dirSize;
        set { if (Set(ref _dirSize, value)) Changed(nameof(SizeText)); }
    }

    /// <summary>Байты строки: размер файла или посчитанный вес папки.</summary>
    public long Bytes => IsDir ? DirSize ?? 0 : Math.Max(0, Size);

    public bool ShowFolder => IsDir && !IsUp;
    public string Ext => IsDir ? "" : Path.GetExtension(Name).TrimStart('.');
    public string DateText => Modified?.ToString("dd.MM.yyyy") ?? "";
    public string TimeText => Modified?.ToString("HH:mm") ?? "";
    public string SizeText => IsUp ? "" : IsDir ? DirSize is { } d ? Format.Size(d) : "" : Format.Size(Size);

    public event PropertyChangedEventHandler? PropertyChanged;

    void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }
}
