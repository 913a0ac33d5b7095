using Avalonia;
using Avalonia.Media.Fonts;
using PrivaVo.Core;

namespace PrivaVo;

static class Program
{
    /// <summary>Ранняя проба настроек решает, показывать ли заставку и начинать ли в трее;
    /// уже запущенная копия будится вместо второго запуска; настройки и маски читаются заранее.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var (splash, inTray) = Settings.Glance();
        App.StartHidden = inTray || args.Contains("--tray");
        if (TrayGate.Wake(show: !App.StartHidden)) return 0;
        Startup.Begin();
        return BuildAvaloniaApp()
            .AfterSetup(_ => { if (splash && !App.StartHidden) Splash.Show(); })
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .ConfigureFonts(fonts => fonts.AddFontCollection(new EmbeddedFontCollection(
            new Uri("fonts:JetBrainsMono"), new Uri("avares://PrivaVo/Assets/Fonts/JetBrainsMono"))))
        .LogToTrace();
}
