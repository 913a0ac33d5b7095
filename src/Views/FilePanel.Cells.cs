using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using ShapePath = Avalonia.Controls.Shapes.Path;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace PrivaVo.Views;

/// <summary>
/// Cell builders for the six columns of the file list; each cell binds by name to its
/// <see cref="PrivaVo.Core.FileRow"/>, the row's DataContext.
/// </summary>
public partial class FilePanel : UserControl
{
    /// <summary>Row icon: a folder outline and a check mark.</summary>
    private static Control BuildIconCell()
    {
        var panel = new Panel();

        var folder = new ShapePath();
        folder.Classes.Add("folder");
        // ReflectionBinding resolves "ShowFolder" by name at run time against the row's
        // DataContext, so a renamed property fails silently and leaves the icon in its default
        // visibility.
        folder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowFolder"));
        // Path data sits in a 10 by 9 box: the tab runs from x 0 to 4.8, the body from y 2.8 to 9.
        folder.Data = Geometry.Parse("M 0,1.5 L 3.6,1.5 L 4.8,2.8 L 10,2.8 L 10,9 L 0,9 Z");
        panel.Children.Add(folder);

        var mark = new Ellipse();
        mark.Classes.Add("mark");
        // Folder and mark share one Panel, so when both are visible the mark draws over the
        // folder.
        mark.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Checked"));
        panel.Children.Add(mark);

        return panel;
    }

    /// <summary>Name cell, coloured per row.</summary>
    private static Control BuildNameCell()
    {
        var text = new TextBlock();
        text.Classes.Add("name");
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("Display"));
        // Foreground is bound per row, so a "name" style setting Foreground would lose to this
        // local binding.
        text.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("Colour"));
        text.FontWeight = FontWeight.SemiBold;
        return text;
    }

    private static Control BuildExtCell() => BuildMutedCell("Ext");

    private static Control BuildDateCell() => BuildMutedCell("DateText");

    private static Control BuildTimeCell() => BuildMutedCell("TimeText");

    private static Control BuildSizeCell() => BuildMutedCell("SizeText");

    /// <summary>
    /// Every muted cell binds only text; styling comes from the "muted" class.
    /// </summary>
    private static Control BuildMutedCell(string path)
    {
        var text = new TextBlock();
        text.Classes.Add("muted");
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return text;
    }
}
