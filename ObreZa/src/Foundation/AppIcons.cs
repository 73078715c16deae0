using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using ObreZa.Platform;

namespace ObreZa.Foundation;

/// <summary>The app icon, drawn from the tray glyph: light on dark backgrounds, accent-coloured on light ones.</summary>
public static class AppIcons
{
    static readonly Bitmap?[] s_icons = new Bitmap?[2];

    /// <summary>Keeps the open windows' icons in step with the appearance.</summary>
    public static void Start() => SystemAppearance.Changed += () =>
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            foreach (Window window in lifetime.Windows) Apply(window);
    };

    public static void Apply(Window window) => window.Icon = new WindowIcon(For(SystemAppearance.IsDark));

    /// <summary>The 64-pixel icon for a dark or a light background.</summary>
    public static Bitmap For(bool dark) =>
        s_icons[dark ? 1 : 0] ??= TrayIcon.Glyph(dark ? Avalonia.Media.Colors.White : AppAccent.Value);

    public static Bitmap Small(bool dark, int size)
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(size, size));
        using (var context = bitmap.CreateDrawingContext())
            context.DrawImage(For(dark), new Rect(0, 0, size, size));
        return bitmap;
    }
}
