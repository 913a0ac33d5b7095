/*
 * Turns a SearchQuery into filter tokens and runs a search over a scratch folder with those
 * tokens. It checks results, progress counts, the age limit, the result limit and Refresh after a
 * file is deleted.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

public class SearchTests
{
    [Fact]
    public void QueryBecomesTokens()
    {
        var groups = new Dictionary<string, List<string>> { ["img"] = ["*.jpg"] };
        var query = new SearchQuery { Name = ".png, rep*, /a,b/", Groups = ["img", "nope"], Regex = "x+" };
        // Group masks come first and unknown groups are dropped. ".png" becomes "*.png", a name
        // with a wildcard becomes @name, text between slashes becomes @re with its comma kept, and
        // the Regex field comes last.
        Assert.Equal(["*.jpg", "*.png", "@name:rep*", "@re:a,b", "@re:x+"], query.Tokens(groups));
        // FieldText writes the regex back between slashes after the name part.
        Assert.Equal("rep*, /x+/", new SearchQuery { Name = "rep*", Regex = "x+" }.FieldText());
        query.Age = AgeLimit.Week;
        // An age limit adds an @age token at the end of the list.
        Assert.Equal("@age:week", query.Tokens(groups)[^1]);
    }

    [Fact]
    public void RunFindsThroughQuery()
    {
        using var dir = new TempDir();
        dir.File("report.txt", "1");
        dir.File("sub/rep2.txt", "22");
        dir.File("sub/rep.log", "3");
        // This file is dated 30 days back, so a week limit leaves it out.
        File.SetLastWriteTime(dir.File("rep-old.txt", "4"), DateTime.Now.AddDays(-30));
        var none = new Dictionary<string, List<string>>();
        var found = new List<Found>();
        SearchProgress last = null;
        void Search(SearchQuery query, int limit = 500000)
        {
            found.Clear();
            SearchRun.Run(dir.Path, query.Tokens(none), true, CancellationToken.None, found.AddRange, p => last = p, limit);
        }

        // Only .txt names containing "rep" are found, in subfolders too; rep.log is left out.
        Search(new SearchQuery { Name = "*.txt, rep" });
        Assert.Equal(["rep-old.txt", "report.txt", Path.Combine("sub", "rep2.txt")], found.Select(f => f.Rel).Order());
        // The last progress says done and not cut, with all four files scanned.
        Assert.Equal((true, false, 4L), (last.Done, last.Cut, last.Files));

        Search(new SearchQuery { Name = "*.txt", Age = AgeLimit.Week });
        Assert.DoesNotContain("rep-old.txt", found.Select(f => f.Rel));
        Assert.Equal(2, found.Count);

        // An empty query with limit 1 stops after one result and reports itself cut.
        Search(new SearchQuery(), limit: 1);
        Assert.True(last.Cut);
        File.Delete(Assert.Single(found).FullPath);
        // Refresh keeps only results whose file still exists, so after the delete the list is
        // empty.
        Assert.Empty(SearchRun.Refresh(found));
    }
}
