using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PrivaVo.Core;

namespace PrivaVo.Views;

// One row of the file list: the found file, its columns, and their display texts.
// The file is kept next to its columns so the row can always reach the file it was
// drawn from.
public sealed class FoundRow
{
    /// <summary>
    /// Required, so a row never exists without its file; the columns read through it.
    /// </summary>
    public required Found File { get; init; }

    public string       Rel      => File.Rel;
    public long         Size     => File.Size;
    public DateTime     Modified => File.Modified;
    /// <summary>
    /// Size and Modified stay raw for sorting; these texts are only for display.
    /// </summary>
    public string       SizeText => Format.Size(File.Size);
    public string       DateText => Format.Date(File.Modified);
    public IBrush       Ink      { get; init; }
}
