/*
 * Loads colour themes from a JSON file into a dark side and a light side, each holding a plain
 * colour and a list of rules that give a title, kind, family and colour. Load falls back to
 * default themes when the file is missing, unreadable, malformed or deserializes to null; Side
 * returns Light for "light" and Dark for any other name.
 */
using System.Text.Json;

namespace PrivaVo.Core;

/// <summary>
/// Правило раскраски: подпись, вид и семейство, к которым оно относится, и цвет.
/// </summary>
public sealed class ThemeRule
{
    public string Title { get; set; } = "";
    /// <summary>id / family / extension.</summary>
    public string Kind { get; set; } = "family";
    public string Family { get; set; } = "";
    public string Colour { get; set; } = "";
}

public sealed class ThemeSide
{
    public string Plain { get; set; } = "#c9d6de";
    public List<ThemeRule> Rules { get; set; } = new();
}

public sealed class ColourThemes
{
    /// <summary>
    /// With case-insensitive matching, keys such as "dark" or "DARK" still fill Dark.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public ThemeSide Side(string theme) => theme == "light" ? Light : Dark;

    public static ColourThemes Load(string file)
    {
        try
        {
            if (File.Exists(file))
                return JsonSerializer.Deserialize<ColourThemes>(File.ReadAllText(file), Json)
                    ?? new ColourThemes();
        }
        catch
        {
            // не читается — темы по умолчанию
        }
        return new ColourThemes();
    }

    public string Program { get; set; } = "";
    public string About { get; set; } = "";
    public ThemeSide Dark { get; set; } = new();
    public ThemeSide Light { get; set; } = new();
}
