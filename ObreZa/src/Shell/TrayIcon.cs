using ObreZa.Foundation;
using ObreZa.Platform;
using ObreZa.Resources;
using ObreZa.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ObreZa.Shell;

/// The tray icon with the dictation items. Clicking the icon opens Settings;
/// the menu carries the rest.
public sealed class TrayIcon : IDisposable
{
    public static bool HostAvailable { get; set; } = true;

    /// Raised on the UI thread once the host check has published its result.
    public static event Action? HostChecked;

    /// Detects whether the desktop hosts StatusNotifier items.
    public static async Task CheckHostAsync()
    {
        // Whether the StatusNotifierWatcher name has an owner on the bus decides HostAvailable.
        // HostAvailable stays true until then.
        var available = await Bus.HasOwnerAsync("org.kde.StatusNotifierWatcher");
        // Hop to the UI thread before publishing, so a subscriber that builds a
        // menu runs after HostAvailable is already set.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            HostAvailable = available;
            HostChecked?.Invoke();
        });
    }

    /// <summary>
    /// Tests publish synchronously, with no dispatcher hop.
    /// </summary>
    internal static void SetHostForTests(bool available)
    {
        HostAvailable = available;
        HostChecked?.Invoke();
    }

    readonly Avalonia.Controls.TrayIcon _icon;
    string _lastMenuKey = "";

    /// Called with false to dictate or true to translate.
    public Action<bool>? ToggleDictation { get; set; }
    /// (dictating, translating) — drives the menu's enabled state.
    public Func<(bool dictating, bool translating)>? State { get; set; }
    public Action? Quit { get; set; }

    internal NativeMenu? Menu => _icon.Menu;

    public TrayIcon()
    {
        _icon = new Avalonia.Controls.TrayIcon
        {
            Icon = MakeIcon(),
            ToolTipText = "Voice",
            IsVisible = true,
        };
        // Clicking the tray icon opens Settings directly; the menu carries the rest.
        _icon.Clicked += (_, _) => SettingsWindow.ShowSingle();

        // The icon is registered on the Application so that Avalonia shows it.
        if (Application.Current is { } app)
            Avalonia.Controls.TrayIcon.SetIcons(app, new TrayIcons { _icon });

        // The glyph follows the system appearance, so it is redrawn when that
        // changes.
        SystemAppearance.Changed += OnAppearanceChanged;
        ReviewWindow.SentChanged += Rebuild;
        Rebuild();
    }

    void OnAppearanceChanged() => _icon.Icon = MakeIcon();

    static WindowIcon MakeIcon()
    {
        // The icon keeps its own copy of the pixels, so the drawn bitmap is released at once.
        using Bitmap bitmap = SystemAppearance.IsKde
            ? Glyph(SystemAppearance.PanelForeground)
            : AppIcons.Small(SystemAppearance.IsDark, 48);
        return new WindowIcon(bitmap);
    }

    const string QuotePath =
        "M594 325C640 325 672 337 689 362C708 337 739 325 780 325 " +
        "M689 362V658 " +
        "M594 697C640 697 672 683 689 658C708 683 739 697 780 697";

    /// The app icon's bars and quote marks drawn in `color` on a 64-pixel square,
    /// used on KDE so the glyph matches the panel's foreground.
    public static Bitmap Glyph(Color color)
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(64, 64));
        using var ctx = bitmap.CreateDrawingContext();
        // A 1024-unit source square scales to about 52.4 pixels, and the 5.82 offset centres it:
        // (64 − 52.4) / 2.
        using var _ = ctx.PushTransform(Matrix.CreateScale(0.05113636363636364, 0.05113636363636364) * Matrix.CreateTranslation(5.818181818181817, 5.818181818181817));
        var brush = new SolidColorBrush(color);
        ctx.DrawRectangle(brush, null, new Rect(225, 449, 71, 126), 35.5, 35.5);
        ctx.DrawRectangle(brush, null, new Rect(335, 315, 76, 397), 38, 38);
        ctx.DrawRectangle(brush, null, new Rect(452, 396, 73, 232), 36.5, 36.5);
        var quote = Geometry.Parse(QuotePath);
        // The pen width is in source units, so after scaling the stroke is about 2.9 pixels.
        ctx.DrawGeometry(null, new Pen(brush, 56, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round, miterLimit: 10), quote);
        return bitmap;
    }

    public void Rebuild()
    {
        // With no State, both flags read false.
        var (dictating, translating) = State?.Invoke() ?? (false, false);
        // Nothing the menu shows has changed, so it is not republished.
        var menuKey = $"{dictating}|{translating}|{ReviewWindow.IsSent}|{Updater.Shared?.MenuTitle}";
        if (menuKey == _lastMenuKey) return;
        _lastMenuKey = menuKey;

        // The icon is also redrawn here, but only when the key changed.
        _icon.Icon = MakeIcon();
        var menu = new NativeMenu();
        // Dictation is blocked while translating. "Stop" shows only for plain dictation.
        menu.Items.Add(Item(dictating && !translating ? Strings.Tray_StopDictating : Strings.Tray_StartDictating,
            () => ToggleDictation?.Invoke(false), enabled: !translating));
        menu.Items.Add(Item(translating ? Strings.Tray_StopTranslating : Strings.Tray_StartTranslating,
            () => ToggleDictation?.Invoke(true), enabled: !dictating || translating));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(Item(Strings.Tray_Settings, () => SettingsWindow.ShowSingle()));
        if (Updater.Shared is { } updater)
            menu.Items.Add(Item(updater.MenuTitle, updater.CheckFromMenu));
        menu.Items.Add(Item(Strings.About_WhatsNew, () => FileManager.Open(AppWeb.WhatsNew()), enabled: true));
        menu.Items.Add(Item(ReviewWindow.CommandTitle, ReviewWindow.ShowSingle, enabled: !ReviewWindow.IsSent));
        menu.Items.Add(Item(Strings.Idea_Suggest,
            () => FileManager.Open(AppInstallCount.IdeaAddress.OriginalString)));
        menu.Items.Add(Item(Strings.Settings_BuyCoffee, () => FileManager.Open(AppWeb.Coffee()), enabled: true));
        menu.Items.Add(Item(Strings.Tray_About, () => SettingsWindow.ShowSingle(SettingsSection.About)));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(Item(Strings.Tray_Quit, () => Quit?.Invoke()));
        // The whole menu is replaced rather than edited in place.
        _icon.Menu = menu;
    }

    static NativeMenuItem Item(string title, Action action, bool enabled = true)
    {
        var item = new NativeMenuItem(title) { IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    public void Dispose()
    {
        // These are static events. Unsubscribing stops them holding this instance and calling
        // Rebuild on a disposed icon.
        SystemAppearance.Changed -= OnAppearanceChanged;
        ReviewWindow.SentChanged -= Rebuild;
        _icon.IsVisible = false;
        _icon.Dispose();
    }
}
