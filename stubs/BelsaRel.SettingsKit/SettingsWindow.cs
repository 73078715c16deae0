// Stand-in for the maker's own settings kit (BelsaRel.SettingsKit), which no registry serves:
// written from its callers in ObreZa/src/Views/SettingsWindow.cs. The window and its colours.
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace BelsaRel.SettingsKit;

/// <summary>A settings window: the sections in a sidebar, the chosen section's page beside it.</summary>
public class SettingsWindow : Window
{
    protected override Type StyleKeyOverride => typeof(Window);

    public SettingsConfig Config { get; }
    public SettingsView View { get; }

    public SettingsWindow(SettingsConfig config, string firstSectionId)
    {
        Config = config;
        SettingsUi.Brush(this, BackgroundProperty, "WindowBackgroundBrush");
        Content = View = new SettingsView(this);
        View.Show(firstSectionId);
    }
}

/// <summary>The sidebar and page host. Pages are built on first show and kept, scroll position included.</summary>
public class SettingsView : DockPanel
{
    private readonly SettingsWindow _window;
    private readonly ListBox _list;
    private readonly Border _host = new();
    private readonly Dictionary<string, Control> _pages = [];

    public SettingsSection Current { get; private set; } = null!;

    internal SettingsView(SettingsWindow window)
    {
        _window = window;
        SettingsTexts texts = window.Config.Texts;
        _list = new ListBox { ItemsSource = window.Config.Sections.Select(Entry).ToList(), Background = Brushes.Transparent };
        AutomationProperties.SetName(_list, texts.Sections);
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedIndex >= 0) Show(window.Config.Sections[_list.SelectedIndex].Id);
        };
        var close = new SettingsButton(texts.Close, window.Close, SettingsButtonKind.Standard)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 8, 8, 12),
        };
        var sidebar = new DockPanel { Width = 230 };
        sidebar.Children.Add(new TextBlock { Text = texts.Settings, FontSize = 20, FontWeight = FontWeight.SemiBold, Margin = new Thickness(16, 18, 16, 12), [DockProperty] = Dock.Top });
        sidebar.Children.Add(close);
        SetDock(close, Dock.Bottom);
        sidebar.Children.Add(_list);
        var side = new Border { Child = sidebar, [DockProperty] = Dock.Left };
        SettingsUi.Brush(side, Border.BackgroundProperty, "SidebarBackgroundBrush");
        Children.Add(side);
        Children.Add(_host);
    }

    private static ListBoxItem Entry(SettingsSection section) => new()
    {
        Padding = new Thickness(16, 10),
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            Children =
            {
                // A font that is not there (the icon fonts are not shipped) leaves a blank of the glyph's size.
                FontManager.Current.TryGetGlyphTypeface(new Typeface(section.Icon.Font), out _)
                    ? new TextBlock { Text = section.Icon.Text, FontFamily = section.Icon.Font, FontSize = 18, VerticalAlignment = VerticalAlignment.Center }
                    : new Control { Width = 18, Height = 18 },
                new TextBlock { Text = section.Title, VerticalAlignment = VerticalAlignment.Center },
            },
        },
    };

    /// <summary>Shows the section with this id; an unknown id keeps the current page (or opens the first).</summary>
    public void Show(string id)
    {
        IReadOnlyList<SettingsSection> sections = _window.Config.Sections;
        SettingsSection? section = sections.FirstOrDefault(s => s.Id == id) ?? (Current is null ? sections.FirstOrDefault() : null);
        if (section is null || ReferenceEquals(section, Current)) return;
        Current = section;
        if (!_pages.TryGetValue(section.Id, out Control? page))
            _pages[section.Id] = page = new ScrollViewer { Content = section.Build(new SettingsContext(_window, _window.Config)) };
        _list.SelectedIndex = sections.ToList().IndexOf(section);
        _host.Child = page;
        if (!SettingsMotion.Reduced()) _ = Fade.RunAsync(page);
    }

    private static readonly Animation Fade = new()
    {
        Duration = TimeSpan.FromMilliseconds(150),
        Children =
        {
            new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, 0d) } },
            new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, 1d) } },
        },
    };
}

public static class SettingsParts
{
    /// <summary>
    /// Gives the window a Fluent theme of its own in the kit's accent (its shades are worked out by
    /// the palette), so its controls look the same whatever theme the application installed.
    /// </summary>
    public static void FluentInKitColours(Window window, Color accent) => window.Styles.Add(new FluentTheme
    {
        Palettes =
        {
            [ThemeVariant.Light] = new ColorPaletteResources { Accent = accent },
            [ThemeVariant.Dark] = new ColorPaletteResources { Accent = accent },
        },
    });
}
