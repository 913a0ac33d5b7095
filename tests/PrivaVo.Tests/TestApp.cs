using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PrivaVo.Tests.TestApp))]

namespace PrivaVo.Tests;

/// <summary>The program's own App under the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}
