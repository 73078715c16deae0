using System;

namespace ObreZa.Platform;

/// <summary>
/// What we learn from the desktop's own environment variables. Deliberately not derived from
/// which Avalonia platform is loaded: portaled apps run as plain X11 clients on XWayland, so
/// the detection would be a lie exactly where it matters.
/// </summary>
public static class Desktop
{
    /// <summary>
    /// Either signal alone means Wayland, even when XDG_SESSION_TYPE says x11.
    /// </summary>
    public static bool IsWayland =>
        string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// <summary>
    /// XWayland also sets DISPLAY, so Wayland must be ruled out first.
    /// </summary>
    public static bool IsX11 => !IsWayland && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

    /// <summary>
    /// Colon-separated list, e.g. "ubuntu:GNOME" gives ["ubuntu", "GNOME"]; unset gives an empty
    /// array.
    /// </summary>
    private static string[] CurrentDesktops =>
        (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries);

    public static bool IsGnome => Array.Exists(CurrentDesktops, d => string.Equals(d, "GNOME", StringComparison.OrdinalIgnoreCase));

    public static bool IsKde => Array.Exists(CurrentDesktops, d => string.Equals(d, "KDE", StringComparison.OrdinalIgnoreCase))
                            || Environment.GetEnvironmentVariable("KDE_FULL_SESSION") == "true";

    /// <summary>
    /// GNOME wins over KDE; otherwise the raw list is shown, e.g. "sway Wayland".
    /// </summary>
    public static string Describe() => $"{(IsGnome ? "GNOME" : IsKde ? "KDE" : string.Join(":", CurrentDesktops) is { Length: > 0 } s ? s : "unknown desktop")} {(IsWayland ? "Wayland" : IsX11 ? "X11" : "no display")}";
}
