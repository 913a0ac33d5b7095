/*
 * Builds flyout dialogs, anchored to a control, that save a panel snapshot into the mask library,
 * or rename, delete and export one already saved. Save builds its own flyout around an editable
 * combo box. Edit goes through Show, which lays out a title, a text box and a button row, and
 * binds Enter to the action the builder returns. Both paths export through ToFile, which asks for
 * a path with the platform save picker and writes either a library JSON file or a .tab file. Each
 * flyout calls done when it closes, whichever button closed it, and reports results through say.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// Диалоги сохранённой записи: «сохранить» панель или обе с именем и записью в файл,
/// «переименовать» и «удалить» одну уже сделанную.
public static class SnapshotDialog
{
    /// Сохранить состояние панелей: имя и обычный flyout.
    /// В поле записи все вручную сохранённые — выбор перезапишет их как они есть сейчас;
    /// новое имя — новая запись. Файл .json или .tab (его понимает Total Commander) —
    /// кнопкой рядом, в том же диалоге.
    public static void Save(Control anchor, MaskLibrary library, Snapshot snapshot,
                            Action<string> say, Action done)
    {
        // Entries with Id "latest" are left out of the list. Distinct collapses saved entries that
        // share a name, so the drop-down shows each name once.
        var names = library.Snapshots.Where(s => s.Id != "latest").Select(s => s.Name).Distinct().ToList();
        // The proposed name is stored on the snapshot and also kept in offered, so Picked can
        // later tell whether the user changed it.
        snapshot.Name = SaveName.Offer(snapshot, names, null, null);
        string offered = snapshot.Name;

        var box = new ComboBox { IsEditable = true, ItemsSource = names, MinWidth = 360,
                                 HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = 360,
                                 Classes = { "savename" },
                                 PlaceholderText = Lang.T("имя или сохранённое — перезаписать") };
        ToolTip.SetTip(box, Lang.T("Новое имя — новая запись. Выбор из списка — эта запись перезапишется панелями как они есть сейчас."));
        // The first button starts without content; Refresh sets its label, classes and tooltip
        // from whether the typed name matches a saved entry.
        var first = new Button { Classes = { "run" } };
        var offer = new Button { Content = Lang.T("В ФАЙЛ…"), Classes = { "small" },
                                 VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(offer, Lang.T("В файл .json где угодно: на другую машину или в запас. Вернуть — SETTINGS · ИМПОРТ."));
        var tab = TabButton();
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, FlyoutPresenterClasses = { "save" } };

        first.Click += (_, _) => Done();
        // Picked is read before the flyout hides. It is null when the text still equals the
        // offered name, so ToFile then names the file from the snapshot alone. Hiding first fires
        // done before the picker even opens.
        offer.Click += async (_, _) => { var typed = Picked(); snapshot.Name = Typed();
            flyout.Hide(); await ToFile(anchor, snapshot, say, typed: typed); };
        tab.Click += async (_, _) => { var typed = Picked(); snapshot.Name = Typed();
            flyout.Hide(); await ToFile(anchor, snapshot, say, tc: true, typed: typed); };
        // Re-evaluates the first button on every edit, so it switches between adding and
        // overwriting as the typed name starts or stops matching.
        box.PropertyChanged += (_, e) => { if (e.Property == ComboBox.TextProperty) Refresh(); };
        // Tunnel routing lets this handler see Enter and Escape before the combo box does. While
        // the drop-down is open, it returns early and leaves those keys to the list.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (box.IsDropDownOpen) return;
            if (e.Key == Key.Enter) { Done(); e.Handled = true; }
            else if (e.Key == Key.Escape) { flyout.Hide(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        Refresh();

        flyout.Content = new StackPanel { Spacing = 6,
            Children =
            {
                new TextBlock { Text = Lang.T(snapshot.IsPair ? "СОХРАНИТЬ ОБЕ ПАНЕЛИ" : "СОХРАНИТЬ ПАНЕЛЬ"),
                                Classes = { "caption" } },
                box,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                                 Children = { first, offer, tab } },
                new TextBlock { Text = Lang.T("Enter — первая кнопка, Esc — отмена. Выбор из списка — перезаписать."),
                                Classes = { "note" } },
            }
        };
        // On open, the field is refilled with snapshot.Name and all of its text is selected, so
        // typing replaces the proposal. The inner TextBox is looked up with a null check because
        // the template may not have produced one yet.
        flyout.Opened += (_, _) =>
        {
            box.Text = snapshot.Name;
            Refresh();
            box.Focus();
            box.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()?.SelectAll();
        };
        flyout.Closed += (_, _) => done();
        flyout.ShowAt(anchor);
        // Ends the method here; everything below is local functions that the handlers above
        // capture.
        return;

        string Typed()
        {
            // If the field is empty or whitespace, the snapshot's current name is used instead.
            string typed = (box.Text ?? "").Trim();
            return typed.Length > 0 ? typed : snapshot.Name;
        }
        // The comparison ignores case in the current culture. For example, typing "work" matches a
        // saved "Work", and that entry is overwritten without its name changing.
        Snapshot? Match() => library.Snapshots.FirstOrDefault(s => s.Id != "latest"
            && string.Equals(s.Name, Typed(), StringComparison.CurrentCultureIgnoreCase));
        void Refresh()
        {
            bool overwrite = Match() != null;
            first.Content = Lang.T(overwrite ? "ПЕРЕЗАПИСАТЬ" : "В СПИСОК");
            first.Classes.Set("run", !overwrite);
            first.Classes.Set("amber", overwrite);
            ToolTip.SetTip(first, Lang.T(overwrite
                ? "Эта сохранённая запись получит панели как они есть сейчас: вкладки, папки, отметки, фильтры. Имя и звёздочка остаются (Enter)."
                : "В список «маски и сохранённое» обеих панелей (Enter)."));
        }
        // The match is taken again at the moment of the click or Enter, so it reflects the final
        // text rather than the state at the last Refresh.
        void Done()
        {
            var made = Match();
            if (made != null)
            {
                // Та же запись: переписывается. Имя и звёздочка остаются.
                library.OverwriteSnapshot(made.Id, snapshot);
                say(Lang.F("перезаписано: {0}", made.Name));
            }
            else
            {
                // The name is assigned before AddSnapshot so that the new entry is stored under
                // the typed text.
                snapshot.Name = Typed();
                library.AddSnapshot(snapshot);
                say(Lang.F("сохранено: {0}", snapshot.Name));
            }
            flyout.Hide();
        }
        // Returns the typed name only when it differs from the offer. For example, offer "A" and
        // text "B" give "B"; text left as "A" gives null.
        string? Picked() => Typed() != offered ? Typed() : null;
    }

    /// Переименовать и удалить уже записанную; в файл — как есть. Свой flyout.
    public static void Edit(Control anchor, MaskLibrary library, Snapshot snapshot, Action<string> say, Action done)
    {
        // Show translates the title and supplies the text box. The lambda below only creates this
        // dialog's buttons and decides what Enter does.
        Show(anchor, snapshot.IsPair ? "СОХРАНЁННЫЕ ОБЕ ПАНЕЛИ" : "СОХРАНЁННАЯ ПАНЕЛЬ",
            snapshot.Name, done, (flyout, name) =>
            {
                var rename = new Button { Content = Lang.T("ПЕРЕИМЕНОВАТЬ"), Classes = { "run" } };
                var file = new Button { Content = Lang.T("В ФАЙЛ…"), Classes = { "small" },
                                        VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(file, Lang.T("В файл .json где угодно: на другую машину или в запас. Вернуть — SETTINGS · ИМПОРТ."));
                var tab = TabButton();
                var remove = new Button { Content = Lang.T("УДАЛИТЬ"), Classes = { "small", "danger" },
                                          VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(remove, Lang.T("Удалить эту сохранённую запись из списка программы. Папки и файлы на дисках не трогаются, файлы .json, записанные кнопкой «В ФАЙЛ…», тоже."));

                rename.Click += (_, _) => Rename();
                file.Click += async (_, _) => { var typed = Picked(); flyout.Hide();
                                                 await ToFile(anchor, snapshot, say, typed: typed); };
                tab.Click += async (_, _) => { var typed = Picked(); flyout.Hide();
                                                await ToFile(anchor, snapshot, say, tc: true, typed: typed); };
                // The entry is removed by Id, and the message reuses snapshot.Name, which is still
                // held on the local object.
                remove.Click += (_, _) => { library.RemoveSnapshot(snapshot.Id); flyout.Hide();
                                            say(Lang.F("удалено из списка: {0}", snapshot.Name)); };
                // The buttons appear in this order, and Rename doubles as the Enter action.
                return (new Control[] { rename, file, tab, remove }, Rename);

                string? Picked()
                {
                    // A changed name is passed on only as a file name for export. For example,
                    // text "Backup" on entry "Work" exports as "Backup" without renaming the
                    // entry.
                    string typed = Named(name, snapshot.Name);
                    return typed != snapshot.Name ? typed : null;
                }
                void Rename()
                {
                    // Clearing the field keeps the current name, because Named falls back to it.
                    library.RenameSnapshot(snapshot.Id, Named(name, snapshot.Name));
                    flyout.Hide();
                }
            });
    }

    private static Button TabButton()
    {
        var button = new Button { Content = Lang.T(".TAB ОТ TOTAL COMMANDER…"), Classes = { "small" },
                                  VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(button, Lang.T("В файл вкладок .tab Total Commander: папки вкладок, подписи, закрепление, сортировка, активная вкладка. Отметки, фильтры и метки вкладок в .tab не помещаются — для них «В ФАЙЛ…». Обратно — ИМПОРТ."));
        return button;
    }

    /// <summary>
    /// Trims the text and returns fallback when nothing is left, so whitespace alone never becomes
    /// a name.
    /// </summary>
    private static string Named(TextBox box, string fallback)
    {
        string typed = (box.Text ?? "").Trim();
        return typed.Length > 0 ? typed : fallback;
    }

    private static void Show(Control anchor, string title, string name, Action done,
                             Func<Flyout, TextBox, (Control[] buttons, Action enter)> build)
    {
        var box = new TextBox { Text = name, MinWidth = 360, HorizontalAlignment = HorizontalAlignment.Stretch };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, FlyoutPresenterClasses = { "save" } };
        flyout.Content = new StackPanel { Spacing = 6,
            Children =
            {
                new TextBlock { Text = Lang.T(title), Classes = { "caption" } },
                box,
                buttons,
                new TextBlock { Text = Lang.T("Enter — первая кнопка, Esc — отмена."), Classes = { "note" } },
            }
        };
        // The builder runs after the content exists, so it can use the flyout and the text box,
        // and its controls are appended to the already placed row.
        var (controls, enter) = build(flyout, box);
        foreach (var control in controls)
            buttons.Children.Add(control);
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { enter(); e.Handled = true; }
            else if (e.Key == Key.Escape) { flyout.Hide(); e.Handled = true; }
        };
        // Selecting all on open lets a new name replace the old one in a single typing pass.
        flyout.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        flyout.Closed += (_, _) => done();
        flyout.ShowAt(anchor);
    }

    private static async Task ToFile(Control anchor, Snapshot snapshot, Action<string> say,
                                     bool tc = false, string? typed = null)
    {
        string ext = tc ? "tab" : "json";
        var top = TopLevel.GetTopLevel(anchor);
        // Without a top-level window there is no storage provider, so the export ends without any
        // message.
        if (top == null) return;
        var provider = top.StorageProvider;
        var options = new FilePickerSaveOptions { Title = Lang.T("Сохранить в файл") };
        // The Downloads folder is only a suggestion; if the platform cannot supply it, the picker
        // falls back to its own default.
        options.SuggestedStartLocation = await top.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Downloads);
        options.SuggestedFileName = SaveName.For(snapshot, typed, null, null) + "." + ext;
        options.DefaultExtension = ext;
        options.FileTypeChoices = new[]
        {
            new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = new[] { "*." + ext } },
        };
        var file = await provider.SaveFilePickerAsync(options);
        // A cancelled picker or a file without a local path both yield null, and the method then
        // returns silently.
        string? path = file?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // The .tab branch hands the path and snapshot to TcTabs. The JSON branch wraps the
            // single snapshot in a new LibraryFile.
            if (tc) TcTabs.Write(path, snapshot, null);
            else MaskLibrary.WriteFile(path, new LibraryFile { Snapshots = { snapshot } });
            say(Lang.F("сохранено в файл: {0}", path));
        }
        catch (Exception ex)
        {
            // Any write failure is reported through say with the exception message and is not
            // rethrown to the click handler.
            say(Lang.F("файл не записан: {0}", ex.Message));
        }
    }
}
