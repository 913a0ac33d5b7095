/*
 * Checks that PathGuard.Problem catches a target that equals, sits inside or contains a source.
 * Also checks Format.Size in its short and exact forms.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

public class GuardTests
{
    [Fact]
    public void ProblemCatchesNestedTargets()
    {
        using var dir = new TempDir();
        string a = Directory.CreateDirectory(Path.Combine(dir.Path, "a")).FullName;
        string ab = Directory.CreateDirectory(Path.Combine(dir.Path, "ab")).FullName;
        string inner = Path.Combine(a, "sub");
        // A trailing separator does not hide that the two paths are the same.
        Assert.Equal("источник и приёмник совпадают", PathGuard.Problem(a, a + "/", [], false));
        Assert.StartsWith("приёмник внутри источника", PathGuard.Problem(a, inner, [], false));
        Assert.Null(PathGuard.Problem(inner, a, [], false));
        Assert.StartsWith("источник внутри приёмника", PathGuard.Problem(inner, a, [], true));
        // ab sits beside a, not inside it, though its name starts the same.
        Assert.Null(PathGuard.Problem(a, ab, [], true));
        Assert.StartsWith("приёмник внутри источника", PathGuard.Problem(dir.Path, a, [("a", true)], false));
        Assert.Null(PathGuard.Problem(dir.Path, a, [("x.txt", false)], false));
    }

    [Fact]
    public void SizesRead()
    {
        // 1536 / 1024 gives 1.5 КБ; 10 << 20 is exactly 10 МБ.
        Assert.Equal(["5 Б", "1.5 КБ", "10 МБ"], new long[] { 5, 1536, 10L << 20 }.Select(Format.Size));
        Format.ExactBytes = true;
        // ExactBytes is static and is reset in finally.
        try { Assert.Equal("1 234 567", Format.Size(1234567)); }
        finally { Format.ExactBytes = false; }
    }
}
