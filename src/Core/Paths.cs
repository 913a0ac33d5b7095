namespace PrivaVo.Core;

public static class Paths
{
    public static string App { get; } = AppContext.BaseDirectory.TrimEnd('\\', '/');

    /// <summary>
    /// Корень программы. Установка кладёт EXE в подпапку App, и тогда корень —
    /// папка над ней.
    /// </summary>
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var app = new DirectoryInfo(App);
        var parent = app.Parent;
        // The parent is the root if it holds Start.exe or if the program folder is named App.
        // Otherwise the program's own folder is the root.
        if (parent is not null
            && (File.Exists(Path.Combine(parent.FullName, "Start.exe"))
                || string.Equals(app.Name, "App", StringComparison.OrdinalIgnoreCase)))
            return parent.FullName;
        return app.FullName;
    }

    /// <summary>Временные файлы. Создаётся при обращении.</summary>
    public static string State
    {
        // The folder is created on every read, so callers can write into it at once.
        get { var p = Path.Combine(Root, "._runtime"); Directory.CreateDirectory(p); return p; }
    }

    /// <summary>Настройки: переставишь папку — останутся.</summary>
    public static string Config
    {
        get { var p = Path.Combine(Root, "config"); Directory.CreateDirectory(p); return p; }
    }

    public static string History
    {
        get { var p = Path.Combine(Root, "config", "history"); Directory.CreateDirectory(p); return p; }
    }

    /// <summary>Данные, поставляемые вместе с программой. Только читаются.</summary>
    public static string Data(string name) => Path.Combine(App, "config", name);
}
