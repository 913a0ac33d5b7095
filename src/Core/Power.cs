/*
 * Wraps power and display actions so each one returns null on success or an error message instead
 * of throwing. Sleep and hibernation call SetSuspendState directly; restart, shutdown, screen
 * switching and the tools folder start a system program through Run, and the display settings page
 * opens through the shell in Open.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PrivaVo.Core;

public static class Power
{
    /// <summary>
    /// The only modes Screens passes on; the check ignores case, and the mode goes in as given, so
    /// "Extend" becomes "/Extend".
    /// </summary>
    private static readonly string[] ScreenModes = ["clone", "extend", "external", "internal"];

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    /// <summary>Спящий режим. Перезагрузка и выключение — shutdown, он уже в Windows.</summary>
    public static string? Sleep()
    {
        // The last Win32 error is read right after the failed call, before another call can
        // overwrite it.
        if (!SetSuspendState(false, false, false))
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        return null;
    }

    /// <summary>
    /// Гибернация; если Windows отказала, возвращается текст ошибки.
    /// </summary>
    public static string? Hibernate()
    {
        if (!SetSuspendState(true, false, false))
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        return null;
    }

    /// <summary>Перезагрузка сразу, без ожидания.</summary>
    public static string? Restart() => Run("shutdown.exe", "/r /t 0");

    public static string? ShutDown() => Run("shutdown.exe", "/s /t 0");

    /// <summary>clone, extend, external, internal.</summary>
    public static string? Screens(string mode) =>
        ScreenModes.Contains(mode, StringComparer.OrdinalIgnoreCase)
            ? Run("DisplaySwitch.exe", $"/{mode}")
            : "неизвестный режим экрана";

    /// <summary>Параметры экрана.</summary>
    public static string? DisplaySettings() => Open("ms-settings:display");

    public static string? WindowsTools() => Run("explorer.exe",
        "shell:::{D20EA4E1-3957-11d2-A40B-0C5020524153}", Environment.GetFolderPath(Environment.SpecialFolder.Windows));

    private static string? Run(string exe, string args, string? folder = null)
    {
        // Without a folder, the program is taken from the system directory. Any start failure
        // becomes the returned message.
        try { Process.Start(new ProcessStartInfo(Path.Combine(folder ?? Environment.SystemDirectory, exe), args) { UseShellExecute = false, CreateNoWindow = true }); return null; }
        catch (Exception e) { return e.Message; }
    }

    private static string? Open(string target)
    {
        // A settings URI is not an executable, so it needs shell execution to reach its registered
        // handler.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); return null; }
        catch (Exception e) { return e.Message; }
    }
}
