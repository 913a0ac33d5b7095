/*
 * Checks that the mask library and mask cache written under Paths.History survive a reload. The
 * three tests cover saved sets, snapshots, pins and recorded masks; export to JSON followed by
 * import of that file and of a tab file; and a groups file whose masks expand inside effective
 * mask lists. Every test that writes hands the stored files to a KeptFiles and disposes it at the
 * end.
 */
using Avalonia.Headless.XUnit;
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

// On the UI thread, as in the program: the mask history tells the open panels, which redraw.
public class LibraryTests
{
    /// <summary>
    /// Lists the three stored files these tests write: the library, the mask cache and the profile
    /// extension pins.
    /// </summary>
    static KeptFiles Keep() => new(Path.Combine(Paths.History, "library.json"),
        Path.Combine(Paths.History, "mask_cache.json"), Path.Combine(Paths.History, "profile_extension_pins.json"));

    /// <summary>
    /// The two panels get different paths, so reading Right.Path after a reload shows that the
    /// sides were kept.
    /// </summary>
    static Snapshot Pair() => new() { Name = "work", Left = new PanelSnap { Path = @"C:\a" }, Right = new PanelSnap { Path = @"C:\b" } };

    [AvaloniaFact]
    public void SavesAndReadsBack()
    {
        using var kept = Keep();
        var lib = MaskLibrary.Load();
        lib.Sets.Add(new MaskSet { Name = "docs", Masks = ["*.doc"] });
        lib.AddSnapshot(Pair());
        lib.SaveLatest(new PanelSnap { Path = @"C:\c" }, null);
        // A snapshot pin key is "snap:" plus the snapshot id.
        lib.TogglePin("snap:" + MaskLibrary.LatestId);
        lib.RenameSnapshot(MaskLibrary.LatestId, "kept");
        // The text is stored normalised: the bare word MP3 becomes *mp3* and .txt becomes *.txt,
        // joined by ", ".
        MaskCache.RecordMask("MP3; .txt");
        MaskCache.RecordSelection(["@group:img"], ["*.png"], pinned: true);

        var back = MaskLibrary.Load();
        Assert.Equal("docs", back.Sets.Single().Name);
        // The renamed latest snapshot, "kept", lists before "work".
        Assert.Equal(["kept", "work"], back.Snapshots.Select(s => s.Name));
        // After a reload the latest snapshot no longer carries LatestId, and the next assert shows
        // the pin moved to its new id.
        Assert.NotEqual(MaskLibrary.LatestId, back.Snapshots[0].Id);
        Assert.Equal(["snap:" + back.Snapshots[0].Id], back.Pins);
        Assert.Equal(@"C:\b", back.Snapshots[1].Right.Path);
        Assert.Equal("*mp3*, *.txt", MaskCache.Masks().Single().Text);
        Assert.True(MaskCache.Selections().Single().Pinned);
    }

    [AvaloniaFact]
    public void ExportsAndImports()
    {
        using var kept = Keep();
        using var dir = new TempDir();
        var lib = MaskLibrary.Load();
        lib.Sets.Add(new MaskSet { Name = "docs", Masks = ["*.doc"] });
        lib.AddSnapshot(Pair());
        MaskCache.RecordMask("*.iso");
        string json = Path.Combine(dir.Path, "library.json"), tab = Path.Combine(dir.Path, "pair.tab");
        MaskLibrary.WriteFile(json, lib.Export());
        // ReadSnapshot returns the first snapshot in the exported file together with how many the
        // file holds, here one.
        var (snap, count) = MaskLibrary.ReadSnapshot(json);
        Assert.Equal(("work", 1), (snap.Name, count));
        TcTabs.Write(tab, snap);

        kept.Clear();
        var fresh = MaskLibrary.Load();
        // After Clear, Load starts empty, so the first import reports ones in its first three
        // counts.
        Assert.Equal(new ImportResult(1, 1, 1, 0), fresh.Import(json));
        Assert.Contains(fresh.Items(), i => i.Key == "set:" + fresh.Sets.Single().Id);
        // Importing the same file again adds nothing, as does a second import of the tab file.
        Assert.Equal(new ImportResult(0, 0, 0, 0), fresh.Import(json));
        Assert.Equal(new ImportResult(0, 1, 0, 0), fresh.Import(tab));
        Assert.Equal(new ImportResult(0, 0, 0, 0), fresh.Import(tab));
        // The library now holds the JSON snapshot plus the one read from the tab file.
        Assert.Equal(2, MaskLibrary.Load().Snapshots.Count);
        // A JSON file with no library content throws InvalidDataException rather than yielding an
        // empty snapshot.
        Assert.Throws<InvalidDataException>(() => MaskLibrary.ReadSnapshot(dir.File("other.json", "{}")));
    }

    [AvaloniaFact]
    public void GroupsFileExpandsInMasks()
    {
        using var dir = new TempDir();
        var families = MaskLibrary.ReadGroups(dir.File("mask-groups.json", """
            {"families": [{"id": "media", "ru": "Медиа", "en": "Media",
              "groups": [{"id": "img", "ru": "Картинки", "en": "Images", "masks": ["*.png", ".JPG"]}]}]}
            """));
        var groups = families.SelectMany(f => f.Groups).ToDictionary(g => g.Id, g => g.Masks);
        // Titles come out in Russian, the language TestApp sets.
        Assert.Equal(("Медиа", "Картинки"), (families[0].Title, families[0].Groups[0].Title));
        // @group:img expands and is lowercased (".JPG" becomes "*.jpg"). "*.png", passed in the
        // second list, is dropped, and the unknown group adds nothing.
        Assert.Equal(["*.jpg", "*.txt"], MaskText.Effective(["@group:img", "*.txt", "@group:none"], ["*.png"], groups));
    }
}
