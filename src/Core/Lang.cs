using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;

namespace PrivaVo.Core;

/// <summary>
/// Язык интерфейса. Исходный текст — русский; для английского и немецкого — таблицы
/// «русский текст → перевод» (Lang/en.json, Lang/de.json, вшиты в программу).
/// </summary>
public static class Lang
{
    public static readonly string[] Codes = ["ru", "en", "de"];

    static Dictionary<string, string> _table = new();

    /// <summary>Язык в работе: "ru", "en" или "de".</summary>
    public static string Code { get; private set; } = "ru";

    public static event Action? Changed;

    public static void Set(string? code)
    {
        code = Codes.Contains(code) ? code! : "ru";
        _table = code == "ru" ? new() : Load(code);
        Code = code;
        Changed?.Invoke();
    }

    static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(Lang).Assembly.GetManifestResourceStream("lang." + code + ".json");
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    /// <summary>Перевод; где его нет — сам текст. Пробелы по краям сохраняются.</summary>
    public static string T(string? text)
    {
        if (string.IsNullOrEmpty(text) || _table.Count == 0) return text ?? "";
        if (_table.TryGetValue(text, out var found)) return found;
        string core = text.Trim();
        if (core.Length != text.Length && _table.TryGetValue(core, out found))
        {
            int start = text.IndexOf(core, StringComparison.Ordinal);
            return text[..start] + found + text[(start + core.Length)..];
        }
        // Текст, собранный из частей: строки, части через « · », «ПОДПИСЬ: значение» —
        // переводятся части, значение остаётся как есть.
        foreach (string join in Joins)
            if (text.Contains(join)) return string.Join(join, text.Split(join).Select(T));
        int colon = text.IndexOf(": ", StringComparison.Ordinal);
        return colon > 0 && _table.TryGetValue(text[..(colon + 2)], out var head) ? head + text[(colon + 2)..] : text;
    }

    static readonly string[] Joins = ["\n", " · "];

    public static string F(string format, params object?[] args) => string.Format(T(format), args);

    // Русский оригинал каждого переведённого свойства и то, что показано: если код потом
    // поставил свой текст, новым оригиналом становится он.
    static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, (string Source, string Shown)>> Originals = new();

    static void Translate(AvaloniaObject target, AvaloniaProperty property)
    {
        if (target.GetValue(property) is not string now || now.Length == 0) return;
        var seen = Originals.GetOrCreateValue(target);
        string source = seen.TryGetValue(property, out var was) && was.Shown == now ? was.Source : now;
        string shown = T(source);
        seen[property] = (source, shown);
        if (shown != now) target.SetValue(property, shown);
    }

    /// <summary>Переводит тексты дерева: подписи, заголовки, подсказки, подсказки полей ввода, меню.
    /// Строки списков (у них свой DataContext) не трогаются.</summary>
    public static void Walk(StyledElement? root)
    {
        if (root is null || root.DataContext is not null) return;
        if (root is Control control)
        {
            Translate(control, ToolTip.TipProperty);
            Walk(control.ContextMenu);
            if (control.ContextFlyout is MenuFlyout contextFlyout) foreach (var item in contextFlyout.Items) Walk(item as StyledElement);
        }
        switch (root)
        {
            case TextBlock text when text.Inlines is not { Count: > 0 }: Translate(text, TextBlock.TextProperty); break;
            case TextBox box: Translate(box, TextBox.PlaceholderTextProperty); break;
            case ComboBox combo: Translate(combo, ComboBox.PlaceholderTextProperty); break;
            case HeaderedItemsControl headered: Translate(headered, HeaderedItemsControl.HeaderProperty); break;
            case HeaderedSelectingItemsControl headered: Translate(headered, HeaderedSelectingItemsControl.HeaderProperty); break;
            case HeaderedContentControl headered: Translate(headered, HeaderedContentControl.HeaderProperty); break;
        }
        if (root is ContentControl content) Translate(content, ContentControl.ContentProperty);
        if (root is Button { Flyout: MenuFlyout menu }) foreach (var item in menu.Items) Walk(item as StyledElement);
        if (root is Button { Flyout: Flyout flyout }) Walk(flyout.Content as StyledElement);
        foreach (var child in ((ILogical)root).LogicalChildren.ToList()) Walk(child as StyledElement);
    }

    /// <summary>Текст, который код поставит в этот TextBlock позже, переводится тут же.</summary>
    public static void Follow(TextBlock text)
    {
        text.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty) Translate(text, TextBlock.TextProperty);
        };
        Translate(text, TextBlock.TextProperty);
    }
}
