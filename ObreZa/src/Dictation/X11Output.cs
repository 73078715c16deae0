/*
 * Types through XTest into the window focused at Begin, refusing whenever focus has since moved,
 * and calls Restore at End.
 */
using ObreZa.Platform;

namespace ObreZa.Dictation;

/// <summary>Types through XTest into the window that was focused when the session began.</summary>
internal sealed class X11Output : ITextOutput
{
    readonly X11Typing _x11;
    public X11Output(X11Typing x11) => _x11 = x11;

    public string Name => "XTest";
    public object? Begin()
    {
        var window = _x11.Focus();
        // A window id of 1 or less gives a null target, which Type reports as NoField.
        return window <= 1 ? null : window;
    }
    public bool ModifiersDown() => _x11.ModifiersDown();
    public TypeResult Type(object? target, string text)
    {
        if (target is not nint window) return TypeResult.NoField;
        if (_x11.Focus() != window) return TypeResult.WindowChanged;
        _x11.Type(text);
        return TypeResult.Typed;
    }
    public void End() => _x11.Restore();
}
