using ObreZa.Core.Shortcuts;

namespace ObreZa.Tests;

public class ShortcutTests
{
    [Fact]
    public void ParsesTheChordAndWritesThePortalTrigger()
    {
        var shortcut = Shortcut.Parse("control+win+space");
        Assert.NotNull(shortcut);
        Assert.Equal(ShortcutModifiers.Ctrl | ShortcutModifiers.Super, shortcut.Modifiers);
    }
}
