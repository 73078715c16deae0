using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Tmds.DBus.Protocol;

namespace ObreZa.Platform;

/// <summary>
/// Dark or light, as the desktop declares it through the portal's appearance setting
/// (<c>org.freedesktop.appearance color-scheme</c>: 1 prefers dark). Light when nothing answers.
/// </summary>
public static class SystemAppearance
{
    const string Portal = "org.freedesktop.portal.Desktop", PortalPath = "/org/freedesktop/portal/desktop",
        Settings = "org.freedesktop.portal.Settings", Namespace = "org.freedesktop.appearance", Key = "color-scheme";

    static IDisposable? s_watch;

    public static bool IsDark { get; private set; }

    public static bool IsKde => Desktop.IsKde;

    /// <summary>The panel's text colour, for a tray glyph drawn to match it.</summary>
    public static Color PanelForeground => IsDark ? Colors.White : Color.FromRgb(0x23, 0x26, 0x29);

    /// <summary>Raised on the UI thread when dark and light swap.</summary>
    public static event Action? Changed;

    public static Task StartAsync()
    {
        Apply(false);
        return ListenAsync();
    }

    static async Task ListenAsync()
    {
        try
        {
            // Watched before the read, so a change in between is not missed.
            s_watch ??= await Bus.Session.WatchSignalAsync(Portal, PortalPath, Settings, "SettingChanged",
                static (m, _) =>
                {
                    var r = m.GetBodyReader();
                    return (Namespace: r.ReadString(), Key: r.ReadString(), Dark: r.ReadVariantValue().AsInt64() == 1);
                },
                signal =>
                {
                    if (signal.HasValue && signal.Value.Namespace == Namespace && signal.Value.Key == Key)
                    {
                        bool dark = signal.Value.Dark;
                        Dispatcher.UIThread.Post(() => Apply(dark));
                    }
                }, ObserverFlags.None, false);
            Apply((await ReadAsync()).AsInt64() == 1);
        }
        catch (Exception error)
        {
            // No bus or no portal: the light fallback stays.
            Console.Error.WriteLine($"appearance: {error.Message}");
        }
    }

    static async Task<VariantValue> ReadAsync()
    {
        BodyWriter body = (ref MessageWriter w) => { w.WriteString(Namespace); w.WriteString(Key); };
        MessageValueReader<VariantValue> read = static (m, _) => m.GetBodyReader().ReadVariantValue();
        // ReadOne came with version 2 of the interface; older portals only have Read.
        try { return await Bus.CallAsync(Portal, PortalPath, Settings, "ReadOne", "ss", body, read); }
        catch (DBusExceptionBase) { return await Bus.CallAsync(Portal, PortalPath, Settings, "Read", "ss", body, read); }
    }

    static void Apply(bool dark)
    {
        if (Application.Current is { } app) app.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
        if (dark == IsDark) return;
        IsDark = dark;
        Changed?.Invoke();
    }
}
