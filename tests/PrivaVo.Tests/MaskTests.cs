/*
 * Checks mask compiling and matching, the escaping used for rclone, how mask text becomes
 * normalised tokens, and how FileFilter joins masks, name patterns, a regex and an age limit. A
 * name must pass every kind of token to pass the filter.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

public class MaskTests
{
    [Fact]
    public void MasksMatchNames()
    {
        // The text compiles to three masks: "*.txt", "*." and "a?c.*". Matching ignores case, and
        // "*." lets names with no extension through, README and .gitignore among them.
        var masks = Mask.Compile("*.txt; *. a?c.*");
        Assert.True(Mask.Matches("A.TXT", masks));
        Assert.True(Mask.Matches(".gitignore", masks));
        Assert.True(Mask.Matches("README", masks));
        Assert.True(Mask.Matches("abc.log", masks));
        Assert.False(Mask.Matches("ab.log", masks));
        // "*.*" also matches a name with no dot.
        Assert.True(Mask.Matches("noext", Mask.Compile("*.*")));
        // Brackets are escaped with backslashes for rclone.
        Assert.Equal(@"\[a\]*", Mask.ForRclone("[a]*"));
    }

    [Fact]
    public void TextBecomesTokens()
    {
        // Commas, semicolons and line breaks all separate tokens. A bare word becomes *word*, and
        // a leading dot becomes *.ext. Names and @age values are lowercased, the space after
        // @name: is dropped, and @re keeps its case. The repeated .mp3 appears once, and the
        // quoted path gets forward slashes and lower case.
        Assert.Equal(["*mp3*", "*.mp3", "readme.txt", "@age:week", "@name:rep*", "@re:A+", "c:/x/*"],
            MaskText.NormalizeTokens("MP3, .MP3; readme.TXT\r\n@age:Week, @name: Rep*, @re:A+, .mp3, \"C:\\X\\*\""));
    }

    [Fact]
    public void FilterJoinsMasksNamesRegexAndAge()
    {
        var now = new DateTime(2025, 6, 10, 0, 10, 0);
        // Each token must hold, so only a .txt name containing "rep", matching ^r and under a day
        // old passes. "Report.txt" passes, so the regex test ignores case here.
        var filter = FileFilter.From(["*.txt", "@name:*rep*", "@re:^r", "@age:day"], now);
        Assert.True(filter.Passes("Report.txt", now.AddMinutes(-20)));
        Assert.False(filter.Passes("report.txt", now.AddDays(-2)));
        Assert.False(filter.Passes("myreport.txt", now));
        Assert.False(filter.Passes("report.log", now));
        // An empty token list gives no filter at all, not one that passes everything.
        Assert.Null(FileFilter.From([]));
        // A regex that fails to compile lets no name pass.
        Assert.False(FileFilter.From(["@re:("]).PassesName("a"));
        // With no limit even an implausible date passes; with one it does not.
        Assert.True(AgeFilter.Fits(AgeLimit.None, new DateTime(1980, 1, 1), now));
        Assert.False(AgeFilter.Fits(AgeLimit.Week, new DateTime(1980, 1, 1), now));
    }
}
