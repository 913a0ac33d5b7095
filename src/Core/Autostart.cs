using Microsoft.Win32;

namespace PrivaVo.Core;

/// <summary>
/// Автозапуск.
///
/// Под Windows — ключ Run текущего пользователя. Вне Windows ничего не пишется.
/// </summary>
public static class Autostart
{
    /// <summary>
    /// Lives under the current user's hive, so it needs no administrator rights and only affects
    /// this user's sessions.
    /// </summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "PrivaVo";

    /// <summary>Команда для ключа: exe программы в кавычках и --tray.</summary>
    public static string Command(string program) => "\"" + program + "\" --tray";

    /// <summary>
    /// On the path alone, an entry pointing at another exe or lacking --tray counts as off, even
    /// when the value exists.
    /// </summary>
    public static bool IsOn(string program, string key = RunKey)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(key);
            var v = k?.GetValue(ValueName) as string;
            // Compared ignoring case, since the same Windows path can be written with different
            // capitalization.
            return v != null && string.Equals(v, Command(program), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Записывает или снимает; null — удалось, иначе причина.</summary>
    public static string? Set(bool on, string program, string key = RunKey)
    {
        if (!OperatingSystem.IsWindows())
            return "Windows only";
        try
        {
            // CreateSubKey also opens an existing key; it is used for removal too, so deleting
            // never fails on a missing Run key.
            using var k = Registry.CurrentUser.CreateSubKey(key, true)!;
            if (on) k.SetValue(ValueName, Command(program), RegistryValueKind.String);
            else k.DeleteValue(ValueName, throwOnMissingValue: false);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
