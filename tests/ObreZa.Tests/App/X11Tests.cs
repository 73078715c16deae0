using System.Runtime.InteropServices;
using ObreZa.Core.Shortcuts;
using ObreZa.Platform;

namespace ObreZa.Tests.App;

/// <summary>Runs against the X server in DISPLAY (Xvfb in CI); skipped without one.</summary>
public class X11Tests
{
    static void NeedDisplay() =>
        Assert.SkipWhen(Environment.GetEnvironmentVariable("DISPLAY") is null, "DISPLAY is unset");

    [Fact]
    public void TypingPutsTheKeyboardMapBack()
    {
        NeedDisplay();
        using var x11 = X11Typing.Open();
        Assert.NotNull(x11);
        var before = KeyboardMap();
        // é and € are on no key of a US map, so both are bound to spare keys and unbound again.
        x11.Type("hé€");
        Assert.Equal(before, KeyboardMap());
    }

    [Fact]
    public void GrabHeldByAnotherClientIsRefusedUntilItLetsGo()
    {
        NeedDisplay();
        using var first = X11Shortcuts.Open();
        using var second = X11Shortcuts.Open();
        var held = Shortcut.Parse("Alt+Super+F12")!;
        Assert.True(first!.Grab(Shortcut.Parse("Alt+Super+F11")!, held));
        Assert.False(second!.Grab(Shortcut.Parse("Alt+Super+F10")!, held));
        // A new grab drops the chords held before.
        Assert.True(first.Grab(Shortcut.Parse("Alt+Super+F11")!, Shortcut.Parse("Alt+Super+F9")!));
        Assert.True(second.Grab(Shortcut.Parse("Alt+Super+F10")!, held));
    }

    [Fact]
    public async Task GrabbedChordReportsPressAndRelease()
    {
        NeedDisplay();
        using var shortcuts = X11Shortcuts.Open();
        using var x11 = X11Typing.Open();
        var events = new List<string>();
        var released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        shortcuts!.Pressed += id => events.Add("+" + id);
        shortcuts.Released += id => { events.Add("-" + id); released.TrySetResult(); };
        Assert.True(shortcuts.Grab(Shortcut.Parse("Ctrl+Super+Space")!, Shortcut.Parse("Shift+A")!));
        // Typing "A" presses Shift and the A key: the translate chord.
        x11!.Type("A");
        await released.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);
        Assert.Equal(["+translate", "-translate"], events);
    }

    static nint[] KeyboardMap()
    {
        var display = Xlib.Open();
        Xlib.XDisplayKeycodes(display, out var min, out var max);
        var map = Xlib.XGetKeyboardMapping(display, (uint)min, max - min + 1, out var perKeycode);
        var copy = new nint[(max - min + 1) * perKeycode];
        Marshal.Copy(map, copy, 0, copy.Length);
        Xlib.XFree(map);
        Xlib.XCloseDisplay(display);
        return copy;
    }
}
