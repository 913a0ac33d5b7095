/*
 * Runs the real pack, unpack and extract jobs on a small temporary tree. One test packs the tree
 * in every available format with verification, then unpacks each archive into its own folder. The
 * other packs a name-encrypted 7z, checks that an empty password is refused, and extracts a nested
 * folder and one file through the opened index. Each job runs through JobTests.Run, and failures
 * show the job's output tail.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

/// <summary>Pack, unpack and extract jobs with the real 7-Zip, zstd and lz4.</summary>
public class ArchiveTests
{
    /// <summary>
    /// Builds src with one file at its root and one three levels down, so every archive holds a
    /// loose file and a nested folder.
    /// </summary>
    static string Src(TempDir dir)
    {
        dir.File("src/docs/sub/deep.txt", "deep");
        dir.File("src/one.txt", "one");
        return dir.Path + "/src";
    }

    [Fact]
    public void PacksEveryFormatAndUnpacksIt()
    {
        using var dir = new TempDir();
        string src = Src(dir), packed = dir.Path + "/packed";
        var ids = Archiver.Formats.Select(f => f.Id).Where(Archiver.Available).ToList();
        Assert.Equal(OperatingSystem.IsWindows() ? 7 : 6, ids.Count); // SFX only on Windows
        var o = new PackOptions { Formats = ids, Scope = "one", Verify = true };
        var done = JobTests.Run([Archiver.PackJob(src, ["docs", "one.txt"], packed, o)]);
        Assert.True(done[0].Ok, string.Join(" | ", done[0].Tail));
        var archives = Directory.GetFiles(packed);
        Assert.Equal(ids.Count, archives.Length);
        // each archive to its own folder; two objects at the root go into a folder named after it
        var unpack = archives.Select(a => Archiver.UnpackJob([a], a + ".out", new UnpackOptions()));
        done = JobTests.Run(unpack);
        Assert.All(done, d => Assert.True(d.Ok, d.Job.Title + ": " + string.Join(" | ", d.Tail)));
        foreach (var a in archives)
        {
            Assert.Equal("deep", File.ReadAllText(a + ".out/src/docs/sub/deep.txt"));
            Assert.Equal("one", File.ReadAllText(a + ".out/src/one.txt"));
        }
    }

    [Fact]
    public void ExtractsNestedEntriesFromAnEncryptedArchive()
    {
        using var dir = new TempDir();
        string src = Src(dir), to = dir.Path + "/to";
        var o = new PackOptions { Formats = ["7z"], Encryption = "names", Password = "pw" };
        Assert.True(JobTests.Run([Archiver.PackJob(src, ["docs"], dir.Path, o)])[0].Ok);
        string file = dir.Path + "/docs.7z";
        // With names encrypted, even opening the index needs the password, so an empty one throws
        // ArchivePasswordException.
        Assert.Throws<ArchivePasswordException>(() => Archiver.Open(file, "", CancellationToken.None));
        var index = Archiver.Open(file, "pw", CancellationToken.None);
        // a folder two levels down, as the panel shows it inside the archive
        var sub = index.Children("docs").Single();
        Directory.CreateDirectory(to);
        var done = JobTests.Run([Archiver.ExtractJob(index, "docs", [sub], to, "rename")]);
        Assert.True(done[0].Ok, string.Join(" | ", done[0].Tail));
        // The chosen folder lands straight in the target as sub, without its docs parent, and
        // holds only deep.txt.
        Assert.Equal(["deep.txt"], Directory.GetFileSystemEntries(to + "/sub").Select(Path.GetFileName));
        // one file for viewing
        string seen = Archiver.ExtractOne(index, index.Find(@"docs\sub\deep.txt")!, CancellationToken.None);
        Assert.Equal("deep", File.ReadAllText(seen));
        // Close ends the index that Open returned, once both extractions are done with it.
        Archiver.Close(index);
    }
}
