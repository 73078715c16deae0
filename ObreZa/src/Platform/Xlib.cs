/*
 * Wraps the libX11 and libXtst entry points that the typing and shortcut code need. Open makes
 * Xlib thread-safe once and then connects. Trap installs OnError as the process-wide X error
 * handler while a batch of requests runs and syncs. The first error code is captured, and errors
 * from other displays are handed on to the handler that was there before. A single lock serializes
 * Open and Trap, because both touch static state that the unmanaged callback reads.
 */
using System.Runtime.InteropServices;

namespace ObreZa.Platform;

/// <summary>The libX11/libXtst calls shared by <see cref="X11Typing"/> and <see cref="X11Shortcuts"/>.</summary>
internal static unsafe class Xlib
{
    const string X11 = "libX11.so.6";
    const string Xtst = "libXtst.so.6";
    /// <summary>
    /// KeyPress and KeyRelease are X event type codes and BadAccess is an X error code. The masks
    /// are the X modifier bits as they appear in a key event's State and in XGrabKey.
    /// </summary>
    public const int KeyPress = 2, KeyRelease = 3, BadAccess = 10;
    public const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;

    /// <summary>
    /// Guards the thread-init flag and the trap state below, so only one Trap can own the error
    /// handler at a time.
    /// </summary>
    static readonly Lock s_trap = new();
    static bool s_threads;
    /// <summary>
    /// Shared with OnError: the display whose errors are being captured, and the handler that Trap
    /// replaced. OnError forwards everything else to that handler.
    /// </summary>
    static nint s_trapDisplay, s_previous;
    static int s_error;

    /// <summary>A connection to $DISPLAY (0 without one); Xlib is made thread-safe before the first.</summary>
    public static nint Open()
    {
        lock (s_trap)
        {
            // The flag is set only when XInitThreads reports success, so a failed call is retried
            // on the next Open. The call sits before XOpenDisplay because Xlib requires it ahead
            // of other calls.
            if (!s_threads) s_threads = XInitThreads() != 0;
            // A connect cut short (seen right after the process starts) is tried once more.
            var display = XOpenDisplay(0);
            return display != 0 ? display : XOpenDisplay(0);
        }
    }

    /// <summary>Runs <paramref name="requests"/> and syncs; the first X error they caused (0 for
    /// none) is returned instead of reaching the process-wide handler, whose default exits.</summary>
    public static int Trap(nint display, Action requests)
    {
        lock (s_trap)
        {
            // The display and the cleared error are set before the handler goes in, so OnError
            // never sees stale values.
            s_trapDisplay = display;
            s_error = 0;
            s_previous = XSetErrorHandler((nint)(delegate* unmanaged<nint, XErrorEvent*, int>)&OnError);
            // XSync makes the server process the requests and deliver their errors now, while
            // OnError is still installed. Without it, the errors could arrive later and reach the
            // previous handler instead. The finally restores that handler even when requests
            // throws.
            try { requests(); XSync(display, false); }
            finally { XSetErrorHandler(s_previous); s_trapDisplay = 0; }
            return s_error;
        }
    }

    /// <summary>
    /// Lets the method's address be passed to XSetErrorHandler as a plain C function pointer. Such
    /// a method can be called only from native code.
    /// </summary>
    [UnmanagedCallersOnly]
    static int OnError(nint display, XErrorEvent* error)
    {
        // When nothing was installed before, the error is simply dropped.
        if (display != s_trapDisplay)
            return s_previous == 0 ? 0 : ((delegate* unmanaged<nint, XErrorEvent*, int>)s_previous)(display, error);
        // Only the first error is kept. If a request fails with 10 and a later one with 2, Trap
        // returns 10.
        if (s_error == 0) s_error = error->ErrorCode;
        return 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XErrorEvent { public int Type; public nint Display, ResourceId; public nuint Serial; public byte ErrorCode, RequestCode, MinorCode; }

    [StructLayout(LayoutKind.Sequential)]
    public struct XKeyEvent
    {
        public int Type; public nuint Serial; public int SendEvent; public nint Display;
        public nint Window, Root, Subwindow; public nuint Time;
        public int X, Y, XRoot, YRoot; public uint State, Keycode; public int SameScreen;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XClassHint { public nint Name, Class; }

    [StructLayout(LayoutKind.Sequential)]
    public struct PollFd { public int Fd; public short Events, Revents; }

    [DllImport(X11)] static extern int XInitThreads();
    [DllImport(X11)] static extern nint XOpenDisplay(nint name);
    [DllImport(X11)] static extern nint XSetErrorHandler(nint handler);
    [DllImport(X11)] public static extern int XCloseDisplay(nint display);
    [DllImport(X11)] public static extern nint XDefaultRootWindow(nint display);
    [DllImport(X11)] public static extern int XConnectionNumber(nint display);
    [DllImport(X11)] public static extern int XSync(nint display, bool discard);
    [DllImport(X11)] public static extern int XFree(nint data);
    [DllImport(X11)] public static extern int XPending(nint display);
    [DllImport(X11)] public static extern int XNextEvent(nint display, nint* xevent);
    [DllImport(X11)] public static extern int XGetInputFocus(nint display, out nint focus, out int revert);
    [DllImport(X11)] public static extern int XGetClassHint(nint display, nint window, out XClassHint hint);
    [DllImport(X11)] public static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);
    [DllImport(X11)] public static extern int XQueryKeymap(nint display, byte* keys);
    [DllImport(X11)] public static extern byte XKeysymToKeycode(nint display, nuint keysym);
    [DllImport(X11)] public static extern int XDisplayKeycodes(nint display, out int min, out int max);
    [DllImport(X11)] public static extern nint XGetKeyboardMapping(nint display, uint first, int count, out int perKeycode);
    [DllImport(X11)] public static extern int XChangeKeyboardMapping(nint display, int first, int perKeycode, nuint* keysyms, int count);
    [DllImport(X11)] public static extern int XGrabKey(nint display, int keycode, uint modifiers, nint window, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(X11)] public static extern int XUngrabKey(nint display, int keycode, uint modifiers, nint window);
    [DllImport(X11)] public static extern bool XkbSetDetectableAutoRepeat(nint display, bool detectable, out bool supported);
    [DllImport(Xtst)] public static extern bool XTestQueryExtension(nint display, out int eventBase, out int errorBase, out int major, out int minor);
    [DllImport(Xtst)] public static extern int XTestFakeKeyEvent(nint display, uint keycode, bool press, nuint delay);
    [DllImport("libc")] public static extern int poll(PollFd* fds, nuint count, int timeout);
}
