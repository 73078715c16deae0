/*
 * Covers parsing and printing of shortcut chords, and the ShortcutTracker state machine that turns
 * press, release and key events into start, stop, toggle, abort and escape signals in Hold and
 * Toggle modes.
 */
using ObreZa.Core.Shortcuts;

namespace ObreZa.Tests;

public class ShortcutTests
{
    [Fact]
    public void ParsesTheChordAndWritesThePortalTrigger()
    {
        // The aliases control and win map to Ctrl and Super. ToString gives the canonical names,
        // and PortalTrigger uses CTRL and LOGO with the key as written.
        var shortcut = Shortcut.Parse("control+win+space")!;
        Assert.Equal(new Shortcut(ShortcutModifiers.Ctrl | ShortcutModifiers.Super, "space"), shortcut);
        Assert.Equal("Ctrl+Super+Space", shortcut.ToString());
        Assert.Equal("CTRL+LOGO+space", shortcut.PortalTrigger);
        // A function key alone parses with no modifiers, unlike Space.
        Assert.Equal(new Shortcut(ShortcutModifiers.None, "F5"), Shortcut.Parse("f5"));
        // No modifier on a plain key, an empty part, two keys.
        Assert.All(new[] { "Space", "Ctrl++Space", "Ctrl+A+B", "Ctrl" }, t => Assert.Null(Shortcut.Parse(t)));
    }

    [Fact]
    public void ReadsAcceleratorsAndPortalTriggers()
    {
        var ctrlSuperSpace = Shortcut.Parse(Shortcut.DefaultDictate);
        // The same chord is read from accelerator form, from text with a leading label and the
        // Primary and Mod4 aliases, and from trigger form; an unclosed bracket gives null.
        Assert.Equal(ctrlSuperSpace, Shortcut.FromDescription("<Control><Super>space"));
        Assert.Equal(ctrlSuperSpace, Shortcut.FromDescription("Dictate <Primary><Mod4>space"));
        Assert.Equal(ctrlSuperSpace, Shortcut.FromDescription("CTRL+LOGO+space"));
        Assert.Null(Shortcut.FromDescription("<Control"));
    }

    [Fact]
    public void HoldStartsOnThePressStopsOnTheReleaseAndAbortsOnAnotherKey()
    {
        var tracker = new ShortcutTracker { Mode = HotkeyMode.Hold };
        Assert.Equal(ShortcutSignal.Start, tracker.Pressed(Shortcut.DictateId));
        Assert.Equal(ShortcutSignal.None, tracker.Pressed(Shortcut.DictateId)); // auto-repeat
        tracker.Recording = true;
        // Space is part of the chord, so it neither aborts nor is held back.
        Assert.Equal((ShortcutSignal.None, false), tracker.Key(0x20, true)); // Space: chord progress
        Assert.Equal(ShortcutSignal.Stop, tracker.Released(Shortcut.DictateId));

        tracker.Recording = false;
        Assert.Equal(ShortcutSignal.StartTranslate, tracker.Pressed(Shortcut.TranslateId));
        tracker.Recording = true;
        // In Hold mode, a key outside the chord aborts recording, so the later release gives
        // nothing.
        Assert.Equal((ShortcutSignal.Abort, false), tracker.Key('a', true));
        Assert.Equal(ShortcutSignal.None, tracker.Released(Shortcut.TranslateId));
    }

    [Fact]
    public void ToggleTogglesOnEachPressAndEscapeIsSwallowedWithItsRelease()
    {
        var tracker = new ShortcutTracker { Mode = HotkeyMode.Toggle };
        // Escape is ignored while nothing is recording.
        Assert.Equal((ShortcutSignal.None, false), tracker.Key(ShortcutTracker.EscapeKeysym, true));
        Assert.Equal(ShortcutSignal.Toggle, tracker.Pressed(Shortcut.DictateId));
        Assert.Equal(ShortcutSignal.None, tracker.Released(Shortcut.DictateId));
        Assert.Equal(ShortcutSignal.ToggleTranslate, tracker.Pressed(Shortcut.TranslateId));
        tracker.Recording = true;
        Assert.Equal((ShortcutSignal.None, false), tracker.Key('a', true)); // no abort in Toggle
        // During recording Escape yields Escape and is held back together with its next release
        // only; a second release passes through.
        Assert.Equal((ShortcutSignal.Escape, true), tracker.Key(ShortcutTracker.EscapeKeysym, true));
        Assert.Equal((ShortcutSignal.None, true), tracker.Key(ShortcutTracker.EscapeKeysym, false));
        Assert.Equal((ShortcutSignal.None, false), tracker.Key(ShortcutTracker.EscapeKeysym, false));
    }
}
