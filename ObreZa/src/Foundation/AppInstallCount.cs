using ObreZa.Core.Reviews;
using Avalonia.Threading;

namespace ObreZa.Foundation;

/// <summary>
/// Wires <see cref="InstallCounter"/> to the running app: the id it counts
/// under, the language it reports with, where to tell the developer about
/// a bug, and what the Settings switch says.
/// </summary>
public static class AppInstallCount
{
    /// <summary>The product id every counter and report is filed under.</summary>
    public const string Product = "voice";

    /// <summary>
    /// Filled on the first read of Id and kept for the rest of the process, so later reads reuse
    /// the same id.
    /// </summary>
    static string? installationId;

    /// <summary>The installation id this install counts under.</summary>
    public static string Id => installationId ??= InstallationId.For(
        Product,
        () => ObreZa.Views.ReviewWindow.Installation.InstallationNumber().ToString("D"));

    /// <summary>The language a report is written in, for the developer to answer in.</summary>
    public static string Language => ReviewLanguage.Code(
        AppLanguage.Current, AppLanguage.Languages.Select(l => l.Code));

    /// <summary>Where to tell the developer something is wrong.</summary>
    public static Uri ReviewAddress => InstallationId.ReviewAddress(Product, Language, Id);

    /// <summary>
    /// Where to say what we could do better. Separate from
    /// <see cref="ReviewAddress"/> on purpose: a problem report belongs to
    /// one install, an idea is for everyone who has the same one.
    /// </summary>
    public static Uri IdeaAddress => InstallationId.IdeaAddress(Product, Language, Id);

    /// <summary>
    /// Whether a running installation counts itself.
    ///
    /// Off under any test runner: a test installs this app, launches it, or
    /// both — without this, every test run would count as an install.
    /// `BELSAREL_NO_INSTALL_COUNT` is the escape hatch for anything that
    /// spawns the app this way on purpose.
    /// </summary>
    public static bool CountsHere
    {
        get
        {
            // Any non-empty value other than "0" turns counting off: "1" or "yes" does, while "0"
            // or an unset variable leaves it on.
            var off = Environment.GetEnvironmentVariable("BELSAREL_NO_INSTALL_COUNT");
            if (off is { Length: > 0 } && off != "0") return false;
            // Only assemblies already loaded when this runs are seen. The xunit and testhost
            // prefixes ignore case; Avalonia.Headless must match exactly.
            return !AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                a.GetName().Name is { } n
                && (n.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("Avalonia.Headless", StringComparison.Ordinal)));
        }
    }

    /// <summary>The request this install makes, for a given operating-system
    /// release line.</summary>
    public static InstallCountRequest Request() =>
        InstallCountRequest.From(Id, Product, "linux", AppInfo.Version, OsRelease.Describe());

    /// <summary>The one counter this process runs: the network seam, the
    /// day on disk and the switch wired to <see cref="Preferences"/>.</summary>
    static InstallCounter? counter;

    /// <summary>Starts the count, unless this is a test run.</summary>
    public static void Start()
    {
        // A second Start while a counter exists does nothing. CountsHere is checked again on every
        // Start, so a Start after Stop can be refused.
        if (counter is not null || !CountsHere) return;
        // The day is saved by posting to the UI thread, not inline, so Preferences only changes
        // once the dispatcher runs the post.
        counter = new InstallCounter(
                Transport,
                Request,
                () => Preferences.Shared.CountInstallation,
                () => Preferences.Shared.InstallCountDay,
                day => Dispatcher.UIThread.Post(() => Preferences.Shared.InstallCountDay = day));
        // Start runs after the field is set, so a SwitchChanged arriving during it already finds
        // this counter.
        counter.Start();
    }

    /// <summary>Reports the switch's new value and acts on the answer.</summary>
    public static void SwitchChanged() => counter?.SwitchChanged();

    /// <summary>Stops the count and releases it.</summary>
    public static void Stop()
    {
        // Safe to call with no counter. After Stop, Start builds a fresh counter.
        counter?.Dispose();
        counter = null;
    }

    /// <summary>The network seam. Tests swap in an in-memory transport.</summary>
    public static IInstallCountTransport Transport { get; set; } =
        new HttpInstallCountTransport();
}
