using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PrivaVo.Tests.TestApp))]
// Tests share the settings, the mask history and the statics of Ops and Lang: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PrivaVo.Tests;

/// <summary>The program's own App under the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Windows open in Russian whatever the machine's locale: the asserts read the source texts.
        Core.Startup.Take().Settings.Language = "ru";
        return Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
    }
}
