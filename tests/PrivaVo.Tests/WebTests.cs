/*
 * Runs the update check and web font downloads against a local StandIn server. With writes a
 * settings.json holding the server's base, calls Settings.Load, runs the test body, then restores
 * the earlier file, clears Settings.WebRoot and disposes the server. The last test skips With and
 * points WebRoot at a bare TcpListener that never accepts, so a request stays pending when the
 * window closes.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PrivaVo.Core;
using PrivaVo.Views;
using WebStandIn;
using Xunit;

namespace PrivaVo.Tests;

// The web base is one static and settings.json is shared: these run alone.
[CollectionDefinition("web", DisableParallelization = true)]
public sealed class WebCollection;

/// <summary>Update check and web fonts against the loopback stand-in (stubs/WebStandIn).</summary>
[Collection("web")]
public sealed class WebTests
{
    const string Fonts = "/usr/share/fonts/truetype/jetbrains-mono";

    /// <summary>Points the setting at the server the way the program reads it: settings.json, Load.</summary>
    static async Task With(StandIn server, Func<Task> run)
    {
        // Null marks that no settings file existed, so the finally block deletes the file instead
        // of rewriting it.
        string old = File.Exists(Settings.FilePath) ? File.ReadAllText(Settings.FilePath) : null;
        try
        {
            // The $$ raw string keeps single braces as literal JSON and interpolates only the
            // doubled ones.
            File.WriteAllText(Settings.FilePath, $$"""{ "WebBase": "{{server.Base}}" }""");
            Settings.Load();
            await run();
        }
        finally
        {
            if (old is null) File.Delete(Settings.FilePath); else File.WriteAllText(Settings.FilePath, old);
            Settings.WebRoot = "";
            server.Dispose();
        }
    }

    [Fact]
    public Task CheckShowsServedTags() => With(new StandIn(0, [], new Dictionary<string, string>
    {
        ["Privedor/disk-tools"] = "v99.1.0", ["rclone/rclone"] = "v99.2.0", ["peazip/PeaZip"] = "99.3.0",
    }), async () =>
    {
        var items = await Updates.CheckAsync(true, TestContext.Current.CancellationToken);
        // The "v" prefix of served tags is dropped, and results come in the order disk-tools,
        // PeaZip, rclone, not in the dictionary's order.
        Assert.Equal(["99.1.0", "99.3.0", "99.2.0"], items.Select(i => i.Latest));
        // The dot: the program's own version is known and older than the served tag.
        Assert.True(items[0].Newer);
        // items[2] is rclone, whose releases link points at the loopback server.
        Assert.StartsWith("http://127.0.0.1:", items[2].ReleasesUrl);
    });

    [Fact]
    public Task FontsListAndDownload() => With(new StandIn(0, [Fonts], new Dictionary<string, string>()), async () =>
    {
        var cancel = TestContext.Current.CancellationToken;
        // The StandIn serves fonts from the Fonts directory.
        Assert.Contains(await WebFonts.Google(cancel), f => f.Key == "JetBrains Mono" && f.Hint == "Monospace");
        Assert.Contains(await WebFonts.Nerd(cancel), f => f.Key == "JetBrainsMono" && f.Name == "JetBrainsMono Nerd Font");

        var google = await WebFonts.FetchGoogle("JetBrains Mono", cancel);
        Assert.Equal(["JetBrains Mono-400.ttf", "JetBrains Mono-700.ttf", "JetBrains Mono-400i.ttf", "JetBrains Mono-700i.ttf"],
            google.Select(Path.GetFileName));
        // The second file is weight 700, byte for byte the served Bold file.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Fonts, "JetBrainsMono-Bold.ttf")), File.ReadAllBytes(google[1]));

        Assert.True(await WebFonts.NerdSize("JetBrainsMono", cancel) > 0);
        var nerd = await WebFonts.FetchNerd("JetBrainsMono", null, cancel);
        // Sorted because the download order is not checked.
        Assert.Equal(["JetBrainsMonoNerdFont-Bold.ttf", "JetBrainsMonoNerdFont-BoldItalic.ttf", "JetBrainsMonoNerdFont-Italic.ttf", "JetBrainsMonoNerdFont-Regular.ttf"],
            nerd.Select(Path.GetFileName).Order());
        Assert.Subset(WebFonts.Files().ToHashSet(), google.Concat(nerd).ToHashSet());
        // Removes the downloaded fonts so a later run starts empty.
        Directory.Delete(WebFonts.Dir, true);
    });

    [AvaloniaFact]
    public void FontsWindowClosesWhileTheCatalogueLoads()
    {
        // A server that takes the request and never answers: the catalogue is still loading at close.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Settings.WebRoot = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/";
        try
        {
            var window = new WebFontsWindow(null, _ => { });
            window.Show();
            // A queued connection shows the window has started loading the catalogue.
            Ui.Until(() => silent.Pending());
            window.Close();
            // Pumps the dispatcher for about 500 ms (20 × 25 ms) so work queued after Close runs
            // inside the test.
            for (int i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(25); }
        }
        finally { Settings.WebRoot = ""; silent.Stop(); }
    }
}
