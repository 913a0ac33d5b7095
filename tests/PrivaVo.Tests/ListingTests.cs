/*
 * Reads a scratch folder as a sorted listing and as a flat tree with relative names. The flat read
 * stops at a limit and then reports itself incomplete.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

public class ListingTests
{
    [Fact]
    public void ReadsFolderAndFlatTree()
    {
        using var dir = new TempDir();
        dir.File("b.txt", "12345");
        dir.File("sub/a.log", "1");
        var palette = new RowPalette();
        // Sorting by name puts the folder "sub" before the file, even though "b.txt" sorts first
        // alphabetically.
        var rows = Listing.Sort(Listing.Read(dir.Path, palette), SortKey.Name, false);
        Assert.Equal(["sub", "b.txt"], rows.Select(r => r.Name));
        Assert.Equal(5, rows[1].Bytes);
        var (flat, complete) = Listing.ReadFlat(dir.Path, palette, CancellationToken.None);
        Assert.True(complete);
        Assert.Equal(["b.txt", Path.Combine("sub", "a.log")], flat.Select(r => r.Name).Order());
        // With limit 1 the flat read returns one row and a false completeness flag.
        var (cut, whole) = Listing.ReadFlat(dir.Path, palette, CancellationToken.None, limit: 1);
        Assert.False(whole);
        Assert.Single(cut);
        // The panel's mask filter over the flat view tests the file name only.
        var filter = FileFilter.From(["*.log"]);
        Assert.Equal([Path.Combine("sub", "a.log")], flat.Where(r => filter.Passes(Path.GetFileName(r.Name), r.Modified ?? DateTime.MinValue)).Select(r => r.Name));
    }
}
