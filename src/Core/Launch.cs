using System.Diagnostics;

namespace PrivaVo.Core;

/// <summary>Открытие файла его программой.</summary>
public static class Launch
{
    /// <summary>Windows — через оболочку, как двойной щелчок в Проводнике; Linux — xdg-open.
    /// Не запустилось — исключение.</summary>
    public static void Open(string path)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(path) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", [path]) { UseShellExecute = false };
        using var process = Process.Start(start);
    }
}
