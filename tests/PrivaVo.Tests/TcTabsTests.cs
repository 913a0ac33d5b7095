/*
 * Writes a two-panel snapshot to tab-file bytes and parses it back. It also parses a Total
 * Commander tab file, checking path tidying, sort and active tab, and rejecting a file without the
 * expected section.
 */
using System.Text;
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

public class TcTabsTests
{
    [Fact]
    public void TabFileRoundTrip()
    {
        var snapshot = new Snapshot
        {
            Left = new PanelSnap
            {
                ActiveTab = 1,
                Tabs = [new TabSnap { Path = @"C:\Work", Title = "Проекты", Sort = SortKey.Size, Desc = true },
                        new TabSnap { Path = "", Pinned = true }, new TabSnap { Path = "/home/u" }],
            },
            Right = new PanelSnap { Path = @"\\srv\share" },
        };
        // Parse takes the snapshot name from its second argument, not from the bytes.
        var back = TcTabs.Parse(TcTabs.Bytes(snapshot), "pair");
        var tabs = back.Left.Tabs;
        // An empty path survives the round trip, and so do the pinned flag, the title and
        // descending sort.
        Assert.Equal([@"C:\Work", "", "/home/u"], tabs.Select(t => t.Path));
        Assert.Equal(("Проекты", SortKey.Size, true), (tabs[0].Title, tabs[0].Sort, tabs[0].Desc));
        Assert.True(tabs[1].Pinned);
        // A panel restored from tabs has an empty Path.
        Assert.Equal((1, ""), (back.Left.ActiveTab, back.Left.Path));
        // A panel given only a Path comes back as a single tab.
        Assert.Equal(@"\\srv\share", back.Right.Tabs.Single().Path);
        Assert.Equal("pair", back.Name);
    }

    [Fact]
    public void ReadsTotalCommanderFile()
    {
        // The drive letter is uppercased and the trailing backslash is dropped except at a drive
        // root. The options line gives Date sort, and activetab=7, past the two tabs, reads as 1.
        // A file with one side leaves Right null.
        var text = "[activetabs]\r\n0_path=c:\\dir\\\r\n0_options=1|3|0\r\n1_path=d:\\\r\nactivetab=7\r\n";
        var read = TcTabs.Parse(Encoding.ASCII.GetBytes(text), "tc");
        Assert.Equal([@"C:\dir", @"D:\"], read.Left.Tabs.Select(t => t.Path));
        Assert.Equal((SortKey.Date, 1), (read.Left.Tabs[0].Sort, read.Left.ActiveTab));
        Assert.Null(read.Right);
        // Without the activetabs section Parse throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TcTabs.Parse("[other]\r\n0_path=c:\\\r\n"u8.ToArray(), "x"));
    }
}
