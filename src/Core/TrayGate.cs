using System.Security.Cryptography;
using System.Text;

namespace PrivaVo.Core;

public static class TrayGate
{
    private static EventWaitHandle? _signal;
    private static RegisteredWaitHandle? _wait;

    /// <summary>Имя считается от пути установки: у каждой установки своё событие,
    /// и запуск одной не будит чужую.</summary>
    static string Name(string? folder = null)
    {
        // Trailing separators and case are normalised so the same folder always gives the same
        // name.
        var normal = (folder ?? AppContext.BaseDirectory).TrimEnd('\\', '/').ToLowerInvariant();
        // Local\ keeps the event inside the current session; 8 bytes of the hash give 16 hex
        // digits.
        return @"Local\PrivaVo.Tray." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normal)), 0, 8);
    }

    /// <returns>Другой экземпляр уже запущен; при show он получает сигнал.</returns>
    public static bool Wake(bool show, string? folder = null)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            if (!EventWaitHandle.TryOpenExisting(Name(folder), out var signal)) return false;
            // Without show the call only detects a running copy and leaves it asleep.
            using (signal) { if (show) signal.Set(); }
            return true;
        }
        catch { return false; }
    }

    public static void Listen(Action wake, string? folder = null)
    {
        // Only the first call sets up listening; later calls do nothing until Stop.
        if (!OperatingSystem.IsWindows() || _signal is not null) return;
        try
        {
            // An auto-reset event wakes exactly one wait per Set.
            _signal = new EventWaitHandle(false, EventResetMode.AutoReset, Name(folder));
            _wait = ThreadPool.RegisterWaitForSingleObject(_signal, (_, timedOut) =>
            {
                if (!timedOut) wake();
            }, null, Timeout.Infinite, executeOnlyOnce: false);
        }
        catch { Stop(); }
    }

    /// <summary>Ожидание снимается (не дольше 2 секунд) до закрытия события, чтобы пул
    /// не тронул закрытый хэндл.</summary>
    public static void Stop()
    {
        var wait = _wait;
        if (wait is not null)
            using (ManualResetEvent done = new(false))
                if (wait.Unregister(done)) done.WaitOne(2000);
        _wait = null;
        _signal?.Dispose();
        _signal = null;
    }
}
