namespace PrivaVo.Core;

/// <summary>What the app reads at startup, in one shared flight: the
/// settings and the mask library share no state, so both are read on a
/// thread pool worker while the rest of startup goes on.</summary>
public static class Startup
{
    /// <summary>
    /// Once set, this task is reused, so each file is read at most once per process through this
    /// path.
    /// </summary>
    static Task<(Settings Settings, MaskLibrary Masks)>? _read;

    /// <summary>Start reading now: call it as early as possible.</summary>
    public static void Begin() =>
        _read ??= Task.Run(() => (Settings: Settings.Load(), Masks: MaskLibrary.Load()));

    /// <summary>Both reads, joined: the flight has been running since
    /// <see cref="Begin"/>; this waits on the remainder and hands the
    /// two back.</summary>
    public static (Settings Settings, MaskLibrary Masks) Take()
    {
        // Begin is called here too, so Take works even when nothing called Begin. In that case it
        // simply blocks for the whole read.
        Begin();
        // GetResult rethrows a load failure as the original exception rather than wrapped in an
        // AggregateException.
        return _read!.GetAwaiter().GetResult();
    }
}
