namespace ObreZa.Platform;

/// <summary>How the global shortcuts reach the app.</summary>
public enum ShortcutWay
{
    /// <summary>Not chosen yet.</summary>
    Unknown,
    /// <summary>The desktop's GlobalShortcuts portal.</summary>
    Portal,
    /// <summary>Grabs on the X11 root window.</summary>
    X11,
    /// <summary>X11, but another client holds a chord.</summary>
    X11Refused,
    /// <summary>Neither: only `obreza --dictate`.</summary>
    None,
}
