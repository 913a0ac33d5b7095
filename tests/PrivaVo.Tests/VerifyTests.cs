/*
 * Pairs a source tree with a target tree, optionally under masks, and compares each pair by
 * BLAKE3. It checks the mismatch report, that progress ends at 100, and that moving deletes only
 * sources whose copy matched.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

public class VerifyTests
{
    [Fact]
    public void HashCheckReportsMismatch()
    {
        using var src = new TempDir();
        using var dst = new TempDir();
        string same = src.File("a.txt", "same");
        string changed = src.File("sub/b.txt", "left");
        string missing = src.File("c.log", "x");
        dst.File("a.txt", "same");
        dst.File("sub/b.txt", "righ");
        var progress = new List<double>();

        // The *.txt mask leaves c.log out, so only the two .txt pairs remain.
        var masked = Verify.Tree(src.Path, dst.Path, ["*.txt"]);
        Assert.Equal([Path.Combine(dst.Path, "a.txt"), Path.Combine(dst.Path, "sub", "b.txt")], masked.Select(p => p.Dst).Order());
        // Only the changed file is reported, under its source path; a.txt matches.
        Assert.Equal(["BLAKE3 не совпал: " + changed],
            Verify.Run(masked, false, [], (_, percent, _) => progress.Add(percent), CancellationToken.None));
        Assert.Equal(100, progress[^1]);

        // Moving: only a source whose copy matched is deleted.
        var bad = Verify.Run(Verify.Tree(src.Path, dst.Path, null), true, [src.Path], (_, _, _) => { }, CancellationToken.None);
        Assert.Equal(["BLAKE3 не совпал: " + changed, "нет копии: " + missing], bad.Order());
        Assert.False(File.Exists(same));
        Assert.True(File.Exists(changed));
    }
}
