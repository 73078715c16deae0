using ObreZa.Core.Shortcuts;

namespace ObreZa.Platform;

/// <summary>
/// The two global shortcuts as key grabs on the X11 root window. Pressed and Released carry the
/// shortcut id and are raised on a background thread.
/// </summary>
internal sealed unsafe class X11Shortcuts : IDisposable
{
    // Each chord is grabbed also with NumLock, CapsLock and both on.
    static readonly uint[] s_locks = [0, Xlib.LockMask, Xlib.Mod2Mask, Xlib.LockMask | Xlib.Mod2Mask];

    readonly nint _display;
    readonly nint _root;
    readonly Thread _reader;
    volatile bool _stop;
    (int Key, uint Modifiers, string Id)[] _grabs = [];
    readonly Dictionary<uint, string> _held = [];

    public event Action<string>? Pressed;
    public event Action<string>? Released;

    X11Shortcuts(nint display)
    {
        _display = display;
        _root = Xlib.XDefaultRootWindow(display);
        // The server then repeats only presses, which the held set swallows, instead of
        // release/press pairs.
        Xlib.XkbSetDetectableAutoRepeat(display, true, out _);
        _reader = new Thread(Read) { IsBackground = true, Name = "X11 shortcuts" };
        _reader.Start();
    }

    /// <summary>Null when there is no X display.</summary>
    public static X11Shortcuts? Open()
    {
        var display = Xlib.Open();
        return display == 0 ? null : new X11Shortcuts(display);
    }

    /// <summary>Replaces the grabs with these two chords; false when another client holds one of them.</summary>
    public bool Grab(Shortcut dictate, Shortcut translate)
    {
        var grabs = new List<(int, uint, string)>();
        var error = Xlib.Trap(_display, () =>
        {
            foreach (var (key, modifiers, _) in _grabs)
                foreach (var locks in s_locks) Xlib.XUngrabKey(_display, key, modifiers | locks, _root);
            foreach (var (shortcut, id) in new[] { (dictate, Shortcut.DictateId), (translate, Shortcut.TranslateId) })
            {
                // Keycode 0 would be AnyKey: a key missing from the map is not grabbed.
                var key = Xlib.XKeysymToKeycode(_display, shortcut.Keysym);
                if (key == 0) continue;
                var modifiers = Mask(shortcut.Modifiers);
                foreach (var locks in s_locks) Xlib.XGrabKey(_display, key, modifiers | locks, _root, false, 1, 1);
                grabs.Add((key, modifiers, id));
            }
        });
        _grabs = [.. grabs];
        return error != Xlib.BadAccess;
    }

    public void Dispose()
    {
        _stop = true;
        // The reader closes the connection, which releases the grabs; a handler of its events
        // may dispose too.
        if (Thread.CurrentThread != _reader) _reader.Join();
    }

    static uint Mask(ShortcutModifiers modifiers) =>
        (modifiers.HasFlag(ShortcutModifiers.Shift) ? Xlib.ShiftMask : 0)
        | (modifiers.HasFlag(ShortcutModifiers.Ctrl) ? Xlib.ControlMask : 0)
        | (modifiers.HasFlag(ShortcutModifiers.Alt) ? Xlib.Mod1Mask : 0)
        | (modifiers.HasFlag(ShortcutModifiers.Super) ? Xlib.Mod4Mask : 0);

    void Read()
    {
        var poll = new Xlib.PollFd { Fd = Xlib.XConnectionNumber(_display), Events = 1 };
        var xevent = stackalloc nint[24];
        var e = (Xlib.XKeyEvent*)xevent;
        // The poll times out so that Dispose is noticed within a fifth of a second.
        while (!_stop)
        {
            while (!_stop && Xlib.XPending(_display) > 0)
            {
                Xlib.XNextEvent(_display, xevent);
                if (e->Type == Xlib.KeyPress)
                {
                    var modifiers = e->State & ~(Xlib.LockMask | Xlib.Mod2Mask);
                    foreach (var (key, mods, id) in _grabs)
                        if (key == e->Keycode && mods == modifiers)
                        {
                            if (_held.TryAdd(e->Keycode, id)) Pressed?.Invoke(id);
                            break;
                        }
                }
                // The release counts whatever modifiers were let go first.
                else if (e->Type == Xlib.KeyRelease && _held.Remove(e->Keycode, out var id))
                    Released?.Invoke(id);
            }
            Xlib.poll(&poll, 1, 200);
        }
        Xlib.XCloseDisplay(_display);
    }
}
