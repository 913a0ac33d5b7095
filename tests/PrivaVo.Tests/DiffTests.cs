/*
 * Checks DiffTree.Build and DiffTree.Content on two temporary folders laid out so that each
 * DiffKind turns up once or more. The pairs cover equal files, a newer left file, a size change, a
 * same-size content change and a nested file. There are also entries found on one side only, and a
 * name that is a file on the left and a folder on the right. After that, a name filter and a
 * missing right root are tried.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

public class DiffTests
{
    [Fact]
    public void BuildTellsEveryKind()
    {
        using var left = new TempDir();
        using var right = new TempDir();
        // Two hours back, so the left copy can be set an hour newer without landing in the future.
        var then = DateTime.UtcNow.AddHours(-2);
        void Both(string name, string l, string r, double hoursNewerLeft = 0)
        {
            File.SetLastWriteTimeUtc(left.File(name, l), then.AddHours(hoursNewerLeft));
            File.SetLastWriteTimeUtc(right.File(name, r), then);
        }
        Both("same.txt", "abc", "abc");
        Both("newer.txt", "a", "abc", 1);
        Both("size.txt", "ab", "abc");
        // Same size and time: Build reports this pair as Same, and only Content, which reads the
        // bytes, tells them apart (see the Differs assertion below).
        Both("content.txt", "abc", "abd");
        Both("deep/inner.txt", "x", "x");
        left.File("deep/only.txt", "1");
        right.File("rdir/a.txt", "12");
        right.File("rdir/b.txt", "345");
        left.File("kind", "file");
        right.File("kind/x", "");

        var result = DiffTree.Build(left.Path, right.Path, null, CancellationToken.None);
        // Entries come sorted by relative path. Nested files on both sides appear with their own
        // paths, while a folder found on one side only, rdir, is a single entry.
        Assert.Equal(
        [
            ("content.txt", DiffKind.Same), (Path.Combine("deep", "inner.txt"), DiffKind.Same),
            (Path.Combine("deep", "only.txt"), DiffKind.OnlyLeft), ("kind", DiffKind.TypeDiffers),
            ("newer.txt", DiffKind.LeftNewer), ("rdir", DiffKind.OnlyRight),
            ("same.txt", DiffKind.Same), ("size.txt", DiffKind.SizeDiffers),
        ], result.Entries.Select(e => (e.Rel, e.Kind)));
        var rdir = result.Entries.Single(e => e.Rel == "rdir").Right;
        // The one-sided folder carries totals: two files of 2 and 3 bytes make 5.
        Assert.Equal((2, 5L), (rdir.Files, rdir.Size));

        string L(string n) => Path.Combine(left.Path, n);
        string R(string n) => Path.Combine(right.Path, n);
        Assert.Equal(ContentState.Differs, DiffTree.Content(L("content.txt"), R("content.txt"), CancellationToken.None).Result);
        Assert.Equal(ContentState.Same, DiffTree.Content(L("same.txt"), R("same.txt"), CancellationToken.None).Result);
        // A missing right file yields Failed rather than an exception.
        Assert.Equal(ContentState.Failed, DiffTree.Content(L("same.txt"), R("gone.txt"), CancellationToken.None).Result);

        // The third argument limits the result to the named entries.
        Assert.Equal(["same.txt"], DiffTree.Build(left.Path, right.Path, ["same.txt"], CancellationToken.None).Entries.Select(e => e.Rel));
        // A right root that does not exist gives one entry of kind Failed.
        Assert.Equal(DiffKind.Failed, DiffTree.Build(left.Path, R("none"), null, CancellationToken.None).Entries.Single().Kind);
    }
}
