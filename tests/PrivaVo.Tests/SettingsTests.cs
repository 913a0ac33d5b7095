/*
 * Saves a changed Settings and loads it back field by field. It then loads a hand-written file and
 * checks that out-of-range or unknown values fall back to defaults while a known engine name is
 * kept.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

public class SettingsTests
{
    [Fact]
    public void SavesAndLoadsBack()
    {
        // Hands settings and session.json to KeptFiles, since the test overwrites the settings
        // file.
        using var kept = new KeptFiles(Settings.FilePath, Path.Combine(Paths.History, "session.json"));
        var s = Settings.Load();
        s.Theme = "dark";
        s.Splash = false;
        s.Threads = 3;
        s.Pack.Formats = ["7z"];
        s.Pack.Password = "secret";
        s.Colors["dark"] = new() { ["bg"] = "#000000" };
        s.Left.Tabs.Add(new TabState { Path = "/tmp", Sort = SortKey.Date, Filter = ["*.txt"] });
        s.Active = "right";
        s.MaskText = "*.log";
        s.Width = 900;
        // Save reports success as a bool.
        Assert.True(s.Save());

        var back = Settings.Load();
        Assert.Equal(("dark", false, 3, "right", "*.log", 900.0), (back.Theme, back.Splash, back.Threads, back.Active, back.MaskText, back.Width));
        Assert.Equal(["7z"], back.Pack.Formats);
        // The pack password is not written, so it loads back empty.
        Assert.Equal("", back.Pack.Password);
        Assert.Equal("#000000", back.Colors["dark"]["bg"]);
        var tab = back.Left.Tabs.Single();
        Assert.Equal(("/tmp", SortKey.Date, "*.txt"), (tab.Path, tab.Sort, tab.Filter.Single()));
        Assert.Equal((false, false), Settings.Glance());

        // A hand-edited file: unknown values get their defaults back.
        File.WriteAllText(Settings.FilePath, """{"Theme": "neon", "UiSize": 40, "Pack": null, "Engine": "rclone"}""");
        var edited = Settings.Load();
        Assert.Equal(("vault", 13.0, "rclone", "zip"), (edited.Theme, edited.UiSize, edited.Engine, edited.Pack.Formats.Single()));
    }
}
