using System;
using System.IO;
using Avalonia;
using ObreZa.Core.Animation;

namespace ObreZa.Platform;

/// <summary>
/// System "reduce motion" accessibility state, shared by every animation.
/// Resolution order: BELSAREL_REDUCE_MOTION override (both directions), then
/// KDE's kdeglobals, then GNOME's gsettings value.
/// </summary>
public static class ReducedMotion
{
    private static bool s_gsettings;
    private static bool s_reading;
    private static DateTime s_readAt;

    public static bool IsOn
    {
        get
        {
            string? over = Environment.GetEnvironmentVariable("BELSAREL_REDUCE_MOTION");
            if (over == "1") return true;
            if (over == "0") return false;
            // A null KDE answer (no kdeglobals, or no setting in it) falls through to gsettings.
            if (SystemAppearance.IsKde && DesktopMotion.OffInKdeGlobals(ReadKdeGlobals()) is { } kde) return kde;
            // IsOn never waits for gsettings: it returns the last finished read, which is false
            // until the first background read completes.
            RefreshGSettings();
            return s_gsettings;
        }
    }

    private static string? ReadKdeGlobals()
    {
        try
        {
            // An empty XDG_CONFIG_HOME counts as unset.
            string cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } c
                ? c
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            string path = Path.Combine(cfg, "kdeglobals");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch { return null; }
    }

    // gsettings is queried in the background at most every 5s.
    private static void RefreshGSettings()
    {
        // The s_reading flag keeps gsettings reads from overlapping. s_readAt is stamped before
        // the launch, so a failed read also waits 5s before the next try.
        if (s_reading || DateTime.UtcNow - s_readAt < TimeSpan.FromSeconds(5)) return;
        s_reading = true;
        s_readAt = DateTime.UtcNow;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("gsettings",
                    "get org.gnome.desktop.interface enable-animations")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                using var p = System.Diagnostics.Process.Start(psi);
                if (p is null) return;
                // A read that takes over 2s throws, the child is killed, and the catch below keeps
                // the previous value.
                using var t = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var kill = t.Token.Register(() => p.Kill());
                string output = await p.StandardOutput.ReadToEndAsync(t.Token);
                // Only an answer that DesktopMotion reads as "off" turns reduce-motion on.
                // Unparsable output gives false.
                s_gsettings = DesktopMotion.OffInGSettings(output) == true;
            }
            catch { /* no gsettings: the last value stands */ }
            finally { s_reading = false; }
        });
    }
}
