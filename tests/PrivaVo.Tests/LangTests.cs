using Avalonia.Headless.XUnit;
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

// Lang is static: tests that switch the language run alone, so Russian asserts elsewhere stay Russian.
[CollectionDefinition("Lang", DisableParallelization = true)]
public sealed class LangCollection;

[Collection("Lang")]
public sealed class LangTests
{
    // On the UI thread, as in the program: an open main window follows the switch.
    [AvaloniaFact]
    public void TranslatesFromTablesAndFallsBackToSource()
    {
        Lang.Set("en");
        Assert.Equal("en", Lang.Code);
        Assert.Equal("CANCEL", Lang.T("ОТМЕНА"));
        Assert.Equal("  CANCEL ", Lang.T("  ОТМЕНА "));          // trimmed lookup keeps the edges
        Assert.Equal("no file a.txt", Lang.F("нет файла {0}", "a.txt"));
        Assert.Equal("такого текста нет", Lang.T("такого текста нет"));
        Assert.Equal("3 штуки", Lang.F("{0} штуки", 3));
        Assert.Equal("", Lang.T(null));
        Assert.Equal(Lang.T("ИСТОЧНИК: ") + "/a · " + Lang.T("ОТМЕНА"), Lang.T("ИСТОЧНИК: /a · ОТМЕНА")); // joined pieces

        Lang.Set("de");
        Assert.Equal("ABBRECHEN", Lang.T("ОТМЕНА"));

        Lang.Set("xx");                                           // unknown code: back to the source
        Assert.Equal("ru", Lang.Code);
        Assert.Equal("ОТМЕНА", Lang.T("ОТМЕНА"));
        Assert.Equal("нет файла a.txt", Lang.F("нет файла {0}", "a.txt"));
    }
}
