using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivaVo.Core;

// Everything worth remembering: themes, fonts, engine choices, packing
// options. Preferences live in settings.json under Paths.Config.
//
// The open tabs, the mask filter, the last-used paths and the window
// geometry live in their own file under Paths.History, so that wiping one
// never wipes the other.
public sealed class Settings
{
    // The tabs, the filter and the paths below live in Paths.History's
    // session.json rather than here. Kept out of JSON entirely, because old
    // installs carry these keys in their own settings.json.
    [JsonIgnore] public PanelState Left { get; set; } = new();
    [JsonIgnore] public PanelState Right { get; set; } = new();
    [JsonIgnore] public string Active { get; set; } = "left";

    // "light", "codedark" and "dark" are the named presets; anything else
    // reads as the default "vault".
    public string Theme { get; set; } = "vault";
    public bool Splash { get; set; } = true;

    // "" follows the OS; a code pins it.
    public string Language { get; set; } = "";
    public string Editor { get; set; } = "";  // external editor; empty = built-in

    // Which recipe copies and moves: "robocopy" or "rclone".
    public string Engine { get; set; } = "robocopy";

    // "New text file" menu item: extension is editable, not fixed at ".txt".
    public string NewFileExt { get; set; } = "txt";
    public bool NewFileOpen { get; set; } = true;
    public bool ShowHidden { get; set; } = true;

    // The opt-in to move more than one file at a time, and how many.
    public bool MultiThread { get; set; } = true;
    public int Threads { get; set; } = 8;

    // Pack: what the click takes and how.
    public PackOptions Pack { get; set; } = new();

    // Interface font family and size.
    public string UiFont { get; set; } = "JetBrains Mono";
    public double UiSize { get; set; } = 13;

    // The panel list's own face and size (file names, sizes).
    // Chrome (menus, hints) keeps UiFont/UiSize.
    public string PanelFont { get; set; } = "JetBrains Mono";
    public double PanelSize { get; set; } = 12;

    // Per-theme colour overrides, as #rrggbb.
    public Dictionary<string, Dictionary<string, string>> Colors { get; set; } = new();

    public double Grain { get; set; } = 2;
    public bool Glass { get; set; } = true;
    public double GlassGrain { get; set; } = 1.0;
    public string Zebra { get; set; } = "";
    public string Backdrop { get; set; } = "acrylic";
    /// <summary>Whether only the panels ride the backdrop.</summary>
    public bool BackdropPanelsOnly { get; set; } = true;
    public string BackdropDensity { get; set; } = "mid";

    // The mask filter: session data, not a preference.
    [JsonIgnore] public string MaskText { get; set; } = "";
    [JsonIgnore] public List<string> Include { get; set; } = new();
    [JsonIgnore] public List<string> Exclude { get; set; } = new();

    // Custom globs the picker adds.
    [JsonIgnore] public List<string> PickerGlobs { get; set; } = new();

    [JsonIgnore] public List<string> BisyncPairs { get; set; } = new();

    public UnpackOptions Unpack { get; set; } = new();
    [JsonIgnore] public double Width { get; set; } = 1400;
    [JsonIgnore] public double Height { get; set; } = 776;
    [JsonIgnore] public double[] DiffBounds { get; set; } = Array.Empty<double>();
    [JsonIgnore] public double[] SearchBounds { get; set; } = Array.Empty<double>();
    [JsonIgnore] public bool Maximized { get; set; }

    public int FontStep { get; set; }              // -1/0/+1: the words
    public int RowDensity { get; set; }            // -1/0/+1: the rows
    public bool ExactSizes { get; set; }           // sizes that don't bend under load
    public bool HideButtonRow { get; set; }        // the button ribbon, reclaimed
    public bool HideButtonHints { get; set; }      // just the ?-captions
    public double TabMaxWidth { get; set; }        // 0 = the tab strip's own cap
    public bool TabScroll { get; set; }            // overflow scrolls (default: wraps)
    public bool TabMenu { get; set; }
    public bool MinimizeToTray { get; set; }
    /// <summary>The language actually loaded: the saved one, else the system's.</summary>
    [JsonIgnore] public string LanguageInUse =>
        Language is "ru" or "en" or "de" ? Language
        : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "ru" => "ru",
            "de" => "de",
            _ => "en",
        };
    public bool StartInTray { get; set; }
    public bool Unbuffered { get; set; }
    public bool StampNow { get; set; }    // Pack: stamp into the name

    // BLAKE3 verification on every transfer.
    public bool VerifyHash { get; set; }

    // Web base of the update check and web fonts: "" asks the public hosts;
    // "http://127.0.0.1:8765/" asks "https://host/path" as "{base}host/path"
    // (the stand-in server in stubs/WebStandIn). Applied by Load.
    public string WebBase { get; set; } = "";
    public static string WebRoot { get; set; } = "";
    public static string Web(string url) =>
        WebRoot.Length == 0 ? url : WebRoot.TrimEnd('/') + "/" + url["https://".Length..];

    public static string FilePath => Path.Combine(Paths.Config, "settings.json");

    /// <summary>Where the session lives: the tabs, the filter, the paths.</summary>
    static string HistoryPath => Path.Combine(Paths.History, "session.json");

    /// What the early-boot probe must learn from settings.json without a
    /// JSON parse: whether to show the splash and whether to start in the tray.
    /// Each answer needs the literal value text right behind the colon, so a
    /// key present with a different value does not hide the splash or claim
    /// the tray.
    public static (bool Splash, bool StartInTray) Glance(string? file = null)
    {
        // Any failure to read the file, including a missing one, falls through to the defaults:
        // splash shown, window not in the tray.
        try
        {
            var js = File.ReadAllText(file ?? FilePath);
            // A missing key makes Says false, so Splash stays on and StartInTray stays off. Only a
            // JSON false hides the splash: "Splash": false does, but "Splash": "false" does not,
            // because the value text then starts with a quote.
            return (!Says(js, "Splash", "false"), Says(js, "StartInTray", "true"));
        }
        catch { return (true, false); }  // no file: the defaults both — splash and window
    }

    /// Whether the value text of <paramref name="name"/> in plain json text
    /// starts with <paramref name="value"/>.
    static bool Says(string json, string name, string value)
    {
        // This matches the first occurrence of the quoted name anywhere in the text, including one
        // nested inside another object or string.
        int k = json.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
        if (k < 0) return false;
        // Searching from k + name.Length + 2 starts past both quotes of the key. For "Splash" that
        // is 6 + 2 = 8 characters on from k.
        k = json.IndexOf(':', k + name.Length + 2); // past the closing quote as well
        return k >= 0 && json.AsSpan(k + 1).TrimStart()
            .StartsWith(value.AsSpan(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Enums are written as their names rather than numbers. The same options are used for both
    /// files on read and on write.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>The session file's shape: the tabs, the filter, the paths and
    /// the window geometry.</summary>
    sealed class Session
    {
        public PanelState Left { get; set; } = new();
        public PanelState Right { get; set; } = new();
        public string Active { get; set; } = "left";
        /// <summary>Maximized is geometry: it travels with the sizes below.</summary>
        public bool Maximized { get; set; }
        public string MaskText { get; set; } = "";
        public List<string> Include { get; set; } = new();
        public List<string> Exclude { get; set; } = new();
        public List<string> PickerGlobs { get; set; } = new();
        public List<string> BisyncPairs { get; set; } = new();
        public double Width { get; set; } = 1400;
        public double Height { get; set; } = 776;
        public double[] DiffBounds { get; set; } = Array.Empty<double>();
        public double[] SearchBounds { get; set; } = Array.Empty<double>();
    }

    public static Settings Load()
    {
        // An unreadable or absent settings.json yields a fresh Settings, so Load never returns
        // null.
        var s = SafeFile.Read<Settings>(FilePath, Json) ?? new Settings();

        // The session read comes second and overrides. No session means the
        // defaults above.
        var session = SafeFile.Read<Session>(HistoryPath, Json);
        // Every session field replaces what settings.json held. The JsonIgnore properties never
        // come from settings.json, so their values here are only the class defaults.
        if (session is not null)
        {
            s.Left = session.Left;
            s.Right = session.Right;
            s.Active = session.Active;
            s.MaskText = session.MaskText;
            s.Include = session.Include;
            s.Exclude = session.Exclude;
            s.PickerGlobs = session.PickerGlobs;
            s.BisyncPairs = session.BisyncPairs;
            s.Width = session.Width;
            s.Height = session.Height;
            s.Maximized = session.Maximized;
            // An explicit null in the file is turned back into an empty array, so callers can read
            // Length without a null check.
            s.DiffBounds = session.DiffBounds ?? Array.Empty<double>();
            s.SearchBounds = session.SearchBounds ?? Array.Empty<double>();
        }

        // Normalize runs after the session merge, so session values are repaired by the same rules
        // as preferences.
        s.Normalize();
        WebRoot = s.WebBase ?? "";
        return s;
    }

    /// <summary>One rule for a loaded file: missing lists become empty, and
    /// values with a fixed vocabulary get their default back, so a hand-edit,
    /// a half-written save or an old build never leaves the app holding a
    /// value the code did not expect.</summary>
    void Normalize()
    {
        // A file can carry "Left": null, which overrides the initializer. Every nested object and
        // list is therefore re-created if null before it is used.
        Left ??= new PanelState();
        Right ??= new PanelState();
        foreach (var panel in new[] { Left, Right })
        {
            panel.Tabs ??= new();
            // A null entry in the tabs array would break every later loop over tabs, so it is
            // dropped rather than kept as a blank tab.
            panel.Tabs.RemoveAll(t => t is null);
            foreach (var t in panel.Tabs)
            {
                t.Path ??= "";
                t.Filter ??= new();
                t.FilterTitle ??= "";   // a pre-title tab saved nothing
            }
            // A recreated map compares keys ignoring case, so a drive letter matches whether it
            // was stored as "C:" or "c:".
            panel.DriveMemory ??= new(StringComparer.OrdinalIgnoreCase);
        }

        // Anything but "right", including null, sets the left panel active.
        Active = Active == "right" ? "right" : "left";
        Theme = Theme is "light" or "codedark" or "dark" ? Theme : "vault";
        // A value the engine switch never heard of falls back to robocopy.
        Engine = Engine == "rclone" ? "rclone" : "robocopy";
        // An unknown code becomes "", which LanguageInUse reads as "follow the OS".
        Language = Language is "ru" or "en" or "de" ? Language : "";
        FontStep = Math.Clamp(FontStep, -1, 1);
        RowDensity = Math.Clamp(RowDensity, -1, 1);
        // Grain only takes one of these steps. Any other value, such as 1.5, returns to 2.
        Grain = Grain is 0 or 0.25 or 0.5 or 1.0 or 2 or 3 ? Grain : 2;
        Zebra = Zebra is "top" or "end" ? Zebra : "";
        Backdrop = Backdrop is "mica" or "acrylic" ? Backdrop : "acrylic";
        // 0 means the strip's own cap. Any width that is not one of the listed choices falls back
        // to it.
        TabMaxWidth = TabMaxWidth is 0 or 120 or 160 or 220 ? TabMaxWidth : 0;
        GlassGrain = GlassGrain is 0 or 0.25 or 0.5 or 1.0 or 2 or 3 ? GlassGrain : 1.0;
        BackdropDensity = BackdropDensity is "light" or "mid" or "dense" ? BackdropDensity : "mid";
        UiFont = string.IsNullOrWhiteSpace(UiFont) ? "JetBrains Mono" : UiFont;
        PanelFont = string.IsNullOrWhiteSpace(PanelFont) ? "JetBrains Mono" : PanelFont;
        // The size range is inclusive. A saved 17 or 10.5 returns to 13.
        UiSize = UiSize is >= 11 and <= 16 ? UiSize : 13;
        PanelSize = PanelSize is >= 10 and <= 16 ? PanelSize : 12;
        Colors ??= new();
        // The keys are copied first because assigning through the indexer while enumerating
        // Colors.Keys directly would invalidate the enumerator.
        foreach (var theme in new List<string>(Colors.Keys))
            Colors[theme] ??= new();
        Pack ??= new();
        Pack.Formats ??= new();
        Pack.SfxWrappers ??= new();
        Pack.Encryption ??= "none"; Pack.Level ??= "1";
        Pack.Layout ??= "flat"; Pack.Scope ??= "each";
        Pack.Prefix ??= ""; Pack.Suffix ??= ""; Pack.SfxEnv ??= "";
        Pack.SfxPath ??= "{name}";
        Unpack ??= new();
        Unpack.Target ??= "other"; Unpack.Mode ??= "smart";
        Unpack.Overwrite ??= "rename";
        MaskText ??= "";
        Include ??= new();
        Exclude ??= new();
        PickerGlobs ??= new();
        BisyncPairs ??= new();
        // NaN must be tested on its own because it fails every < comparison and would otherwise
        // pass through.
        Width = Width is < 400 or double.NaN ? 1400 : Width;   // below roughly two average panes is a saved mistake
        Height = Height is < 300 or double.NaN ? 776 : Height;
    }

    /// <summary>Writes both files: the preferences and the session.</summary>
    public bool Save()
    {
        // The session object shares the live lists and panel states and does not copy them. It
        // exists only to give session.json its shape.
        var session = new Session
        {
            Left = Left, Right = Right, Active = Active,
            MaskText = MaskText, Include = Include, Exclude = Exclude,
            PickerGlobs = PickerGlobs,
            BisyncPairs = BisyncPairs,
            Width = Width, Height = Height, Maximized = Maximized,
            DiffBounds = DiffBounds, SearchBounds = SearchBounds,
        };
        // Both files or the answer is false; both are always attempted.
        return SafeFile.Write(FilePath, JsonSerializer.Serialize(this, Json))
             & SafeFile.Write(HistoryPath, JsonSerializer.Serialize(session, Json));
    }
}
