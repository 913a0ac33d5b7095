/*
 * Builds the control tree for each bookmark row in code. Each part gets its values through
 * bindings by property name on the row's data item, so the item only needs to expose Title,
 * IsHeader, Pinned, Star, CanEdit and Detail.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivaVo.Views;

public partial class FilePanel
{
    // A bookmark row shows one of two layouts. A header row shows only a caption.
    // Any other row shows a star button, then the title and its detail, then an edit button.
    private static readonly FuncDataTemplate<object> BookmarkRowTemplate = new((_, _) => BuildBookmarkRow());

    private static Control BuildBookmarkRow()
    {
        // The Panel stacks both layouts in the same space, and the opposite IsHeader bindings on
        // the caption and the grid keep exactly one of them visible.
        var root = new Panel();

        var caption = new TextBlock();
        root.Children.Add(caption);
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Title"));
        caption.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        caption.Margin = new Thickness(0, 6, 0, 0);

        var grid = new Grid();
        root.Children.Add(grid);
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        // The "!" negates the bound value, so the grid shows for every item that is not a header.
        grid.Bind(Visual.IsVisibleProperty, new Binding("!IsHeader"));

        var star = new Button();
        grid.Children.Add(star);
        Grid.SetColumn(star, 0);
        star.Classes.Add("star");
        star.BindClass("pinned", new Binding("Pinned"), null);
        star.Bind(ContentControl.ContentProperty, new Binding("Star"));
        // An empty Binding sets Tag to the row's whole data item, so the button carries the item
        // it belongs to.
        star.Bind(Control.TagProperty, new Binding());

        var edit = new Button();
        grid.Children.Add(edit);
        Grid.SetColumn(edit, 2);
        edit.Classes.Add("star");
        edit.Classes.Add("edit");
        edit.Margin = new Thickness(6, 0, 16, 0);
        edit.Content = "✎";
        edit.Bind(Control.TagProperty, new Binding());
        // FallbackValue false hides the button when CanEdit cannot be read from the item.
        edit.Bind(Visual.IsVisibleProperty, new Binding("CanEdit") { FallbackValue = false });
        ToolTip.SetTip(edit, "Переименовать, записать в файл или удалить из списка.");

        var text = new StackPanel();
        grid.Children.Add(text);
        // Columns are set explicitly, so the text takes the star-sized middle column even though
        // it is added after the edit button.
        Grid.SetColumn(text, 1);
        text.Margin = new Thickness(4, 0, 0, 0);

        var title = new TextBlock();
        text.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip shows the full title when CharacterEllipsis trimming cuts it short.
        title.Bind(ToolTip.TipProperty, new Binding("Title"));

        var detail = new TextBlock();
        text.Children.Add(detail);
        detail.Classes.Add("hint");
        detail.HorizontalAlignment = HorizontalAlignment.Left;
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.TextTrimming = TextTrimming.CharacterEllipsis;

        return root;
    }
}
