// Stand-in for the maker's own settings kit (BelsaRel.SettingsKit), which no registry serves:
// written from its callers in ObreZa/src/Views/SettingsWindow.cs. The building blocks of a page.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelsaRel.SettingsKit;

public static class SettingsUi
{
    /// <summary>A page: its parts stacked; the window scrolls it.</summary>
    public static StackPanel Page(params Control[] parts)
    {
        var page = new StackPanel { Spacing = 20, Margin = new Thickness(28, 24), MaxWidth = 760 };
        page.Children.AddRange(parts);
        return page;
    }

    /// <summary>An optional heading, a card holding the rows, and notes under the card.</summary>
    public static StackPanel Group(string? title, IEnumerable<Control> rows, params string[] notes)
    {
        var group = new StackPanel { Spacing = 6 };
        if (title is not null) group.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
        var list = new StackPanel();
        list.Children.AddRange(rows);
        var card = new Border { Child = list, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
        Brush(card, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        Brush(card, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        group.Children.Add(card);
        foreach (string note in notes) group.Children.Add(Note(note));
        return group;
    }

    public static SettingsRow Row(string? label, string? note, Control? trailing, Control? content = null) =>
        new(label, note, trailing, content);

    public static SettingsSwitch Switch(bool on, Action<bool> changed) => new(on, changed);

    public static SettingsButton Button(string text, Action? click = null, SettingsButtonKind kind = SettingsButtonKind.Standard) =>
        new(text, click, kind);

    public static StackPanel Buttons(params Control[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.AddRange(buttons);
        return row;
    }

    public static TextBlock Value(string text)
    {
        var value = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Brush(value, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return value;
    }

    public static SettingsPathBox PathBox(string text) => new(text);

    public static SettingsTextField TextField() => new();

    public static TextBlock Note(string text, SettingsTone tone = SettingsTone.Normal)
    {
        var note = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        Brush(note, TextBlock.ForegroundProperty, tone == SettingsTone.Muted ? "TextFillColorTertiaryBrush" : "TextFillColorSecondaryBrush");
        return note;
    }

    /// <summary>A row that opens the link through the window's OpenUrl, or runs its action.</summary>
    public static Button LinkRow(SettingsLinkItem item)
    {
        var title = new TextBlock { Text = item.Title, TextWrapping = TextWrapping.Wrap };
        Brush(title, TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        var link = new Button
        {
            Content = new DockPanel { Children = { new TextBlock { Text = "↗", [DockPanel.DockProperty] = Dock.Right }, title } },
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent, BorderThickness = default, Padding = new Thickness(16, 10),
        };
        link.Click += (_, _) =>
        {
            if (item.Action is not null) item.Action();
            else if (item.Url is not null && TopLevel.GetTopLevel(link) is SettingsWindow window) window.Config.OpenUrl(item.Url);
        };
        return link;
    }

    internal static void Brush(Control control, AvaloniaProperty property, string key) =>
        control[!property] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key);
}

/// <summary>A row: label and note on the left, a control on the right, an optional control below.</summary>
public class SettingsRow : Border
{
    public TextBlock Label { get; }

    public SettingsRow(string? label, string? note, Control? trailing, Control? content)
    {
        Padding = new Thickness(16, 12);
        Label = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, IsVisible = label is not null };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { Label } };
        if (note is not null) text.Children.Add(SettingsUi.Note(note));
        var grid = new Grid { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto"), Children = { text } };
        if (trailing is not null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            trailing.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(trailing, 1);
            grid.Children.Add(trailing);
        }
        if (content is not null)
        {
            bool alone = label is null && note is null && trailing is null;
            content.Margin = new Thickness(0, alone ? 0 : 8, 0, 0);
            Grid.SetRow(content, 1);
            Grid.SetColumnSpan(content, 2);
            grid.Children.Add(content);
        }
        Child = grid;
    }
}

public class SettingsSwitch : ToggleSwitch
{
    protected override Type StyleKeyOverride => typeof(ToggleSwitch);

    public SettingsSwitch(bool on, Action<bool> changed)
    {
        IsChecked = on;
        OnContent = OffContent = null;
        IsCheckedChanged += (_, _) => changed(IsChecked == true);
    }
}

public class SettingsButton : Button
{
    protected override Type StyleKeyOverride => typeof(Button);

    public SettingsButton(string text, Action? click, SettingsButtonKind kind)
    {
        Text = text;
        if (kind == SettingsButtonKind.Primary) Classes.Add("accent");
        if (click is not null) Click += (_, _) => click();
    }

    public string Text { get => Content as string ?? ""; set => Content = value; }
}

public class SettingsTextField : Border
{
    public TextBox Box { get; } = new();
    public SettingsTextField() => Child = Box;
    public string Text { get => Box.Text ?? ""; set => Box.Text = value; }
}

/// <summary>A path or identifier shown whole and selectable, in a subtle box.</summary>
public class SettingsPathBox : Border
{
    public SelectableTextBlock Text { get; }

    public SettingsPathBox(string text)
    {
        Text = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Focusable = true };
        Child = Text;
        Padding = new Thickness(10, 6);
        CornerRadius = new CornerRadius(4);
        SettingsUi.Brush(this, BackgroundProperty, "SubtleFillColorSecondaryBrush");
    }
}

public static class SettingsAbout
{
    /// <summary>The About page: icon for the theme, name, version, description, links, privacy and coffee.</summary>
    public static StackPanel Page(SettingsContext context)
    {
        SettingsConfig config = context.Config;
        SettingsAppInfo app = config.App;
        SettingsTexts texts = config.Texts;
        var icon = new Image { Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top };
        void Pick() => icon.Source = icon.ActualThemeVariant == ThemeVariant.Dark ? app.IconDark ?? app.Icon : app.Icon;
        icon.ActualThemeVariantChanged += (_, _) => Pick();
        Pick();
        var about = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        about.Children.Add(new TextBlock { Text = app.Name, FontSize = 22, FontWeight = FontWeight.SemiBold });
        about.Children.Add(SettingsUi.Value(string.Format(System.Globalization.CultureInfo.CurrentCulture, texts.VersionFormat, app.Version)));
        about.Children.Add(new TextBlock { Text = app.Description, TextWrapping = TextWrapping.Wrap });
        var head = new DockPanel { Children = { icon, about } };
        about.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(icon, Dock.Left);

        var page = SettingsUi.Page(head, SettingsUi.Group(texts.Links, app.Links.Select(SettingsUi.LinkRow)));
        var privacy = new List<Control> { SettingsUi.Row(texts.PrivacyLabel, texts.PrivacyText, null) };
        if (app.PrivacyPolicy is { } policy) privacy.Add(SettingsUi.LinkRow(policy));
        page.Children.Add(SettingsUi.Group(texts.Privacy, privacy));
        if (app.CoffeeUrl is { } coffee)
            page.Children.Add(new SettingsButton(texts.Coffee, () => config.OpenUrl(coffee), SettingsButtonKind.Primary));
        return page;
    }
}
