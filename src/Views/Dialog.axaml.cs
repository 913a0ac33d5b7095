using Avalonia.Controls;
using Avalonia.Media;
using PrivaVo.Core;

namespace PrivaVo.Views;

/// <summary>
/// Фирменный диалог вместо системного MessageBox. Текст — из L10n-словаря.
/// </summary>
public partial class Dialog : Window
{
    /// <summary>
    /// Stays null unless OK is pressed, so closing by Cancel, Escape or the window frame returns
    /// null to Ask.
    /// </summary>
    private string? _result;
    private bool _secret;

    public Dialog()
    {
        InitializeComponent();
        CancelButton.Click += (_, _) => Close();
        OkButton.Click += (_, _) =>
        {
            // A secret value is returned as typed, spaces included; visible input is trimmed.
            // Without an input field, OK yields an empty string, which still differs from null.
            _result = Input.IsVisible
                ? (_secret ? (Input.Text ?? "") : (Input.Text ?? "").Trim())
                : "";
            Close();
        };
    }

    /// <summary>
    /// Показать диалог и дождаться ответа. value != null — есть строка ввода
    /// (с указанным значением); null — обычное подтверждение. Вернёт введённое,
    /// либо null, если отменили.
    /// </summary>
    public static async Task<string?> Ask(Window owner, string head,
        IEnumerable<string> lines, string okText = "ДА",
        Tone tone = Tone.Plain, string? value = null, string? badge = null,
        bool secret = false, string? extraLabel = null)
    {
        badge ??= extraLabel;   // лишняя пометка (МИМО КОРЗИНЫ) — та же плашка
        var dlg = new Dialog { _secret = secret };
        if (secret) dlg.Input.PasswordChar = '•';
        dlg.Head.Text = Lang.T(head);
        foreach (var line in lines)
        {
            // An empty line becomes a single space so it keeps the height of a blank row.
            var text = new TextBlock
            {
                Text = line.Length == 0 ? " " : Lang.T(line),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            // Lines starting with two spaces get the caption style; all others are plain.
            text.Classes.Add(line.StartsWith("  ") ? "caption" : "plain");
            dlg.Lines.Children.Add(text);
        }

        dlg.OkButton.Content = Lang.T(okText);
        // The cancel caption from markup goes through the same translation as the OK text.
        dlg.CancelButton.Content = Lang.T(dlg.CancelButton.Content as string);
        if (badge != null)
        {
            dlg.Badge.IsVisible = true;
            dlg.BadgeText.Text = Lang.T(badge);
            if (tone == Tone.Run)
            {
                // Стеклянный бейдж, светящийся зелёным.
                dlg.Badge.Background = new SolidColorBrush(Color.Parse("#2018e030"));
                dlg.Badge.BorderBrush = new SolidColorBrush(Color.Parse("#1a8f2a"));
                dlg.BadgeText.Foreground = new SolidColorBrush(Color.Parse("#18e030"));
            }
            else
            {
                // Outside the Run tone, a badge also gives the OK button an orange rim.
                dlg.OkButton.BorderBrush = App.Rim(Color.Parse("#cc5500"));
            }
        }
        dlg.OkButton.Classes.Add(tone switch
        {
            Tone.Run => "run", Tone.Warn => "warn", Tone.Danger => "danger", _ => "plain",
        });

        if (value != null)
        {
            dlg.Input.IsVisible = true;
            dlg.Input.Text = value;
            // Focus and selection wait for Opened, when the field can take focus; the whole value
            // is selected so typing replaces it.
            dlg.Opened += (_, _) =>
            {
                dlg.Input.Focus();
                dlg.Input.SelectAll();
            };
        }
        else
        {
            dlg.Opened += (_, _) => dlg.OkButton.Focus();
        }

        // Скрытого владельца сначала показать.
        if (!owner.IsVisible && owner is IReveal r) r.Reveal();
        await dlg.ShowDialog(owner);
        return dlg._result;
    }
}

/// <summary>Вид кнопки OK и плашки диалога.</summary>
public enum Tone { Plain, Run, Warn, Danger, Go }

/// <summary>Окно, которое умеет показать себя из трея, прежде чем над ним откроется диалог.</summary>
public interface IReveal
{
    void Reveal();
}
