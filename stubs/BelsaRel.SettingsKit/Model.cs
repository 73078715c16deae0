// Stand-in for the maker's own settings kit (BelsaRel.SettingsKit), which no registry serves:
// written from its callers in ObreZa/src/Views/SettingsWindow.cs. The data the kit is given.
using Avalonia.Controls;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

public sealed class SettingsConfig
{
    public IReadOnlyList<SettingsSection> Sections { get; init; } = [];
    public Color Accent { get; init; }
    public SettingsTexts Texts { get; init; } = new();
    public SettingsAppInfo App { get; init; } = new();
    /// <summary>Opens a web address; every link of the kit goes through it.</summary>
    public Action<string> OpenUrl { get; init; } = _ => { };
}

/// <summary>One sidebar entry; <paramref name="build"/> makes its page the first time it is shown.</summary>
public sealed class SettingsSection(string id, string title, SettingsIcon icon, Func<SettingsContext, Control> build)
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public SettingsIcon Icon { get; } = icon;
    public Func<SettingsContext, Control> Build { get; } = build;
}

/// <summary>What a page builder gets: the window it is shown in and its configuration.</summary>
public sealed record SettingsContext(SettingsWindow Window, SettingsConfig Config);

public sealed class SettingsTexts
{
    public string Close { get; init; } = "";
    public string Settings { get; init; } = "";
    public string Sections { get; init; } = "";
    public string Coffee { get; init; } = "";
    /// <summary>A format string with {0} for the version.</summary>
    public string VersionFormat { get; init; } = "{0}";
    public string Links { get; init; } = "";
    public string Privacy { get; init; } = "";
    public string PrivacyLabel { get; init; } = "";
    public string PrivacyText { get; init; } = "";
}

public sealed class SettingsAppInfo
{
    public IImage? Icon { get; init; }
    public IImage? IconDark { get; init; }
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Description { get; init; } = "";
    public string? CoffeeUrl { get; init; }
    public IReadOnlyList<SettingsLinkItem> Links { get; init; } = [];
    public SettingsLinkItem? PrivacyPolicy { get; init; }
}

/// <summary>A link that opens <paramref name="Url"/>, or runs <paramref name="Action"/> when one is given.</summary>
public sealed record SettingsLinkItem(string Title, string? Url, Action? Action = null);

/// <summary>A sidebar icon: one glyph drawn in an icon font.</summary>
public sealed class SettingsIcon
{
    private SettingsIcon(string text, FontFamily font) { Text = text; Font = font; }
    public string Text { get; }
    public FontFamily Font { get; }
    public static SettingsIcon Glyph(string glyph, FontFamily font) => new(glyph, font);
}

public enum SettingsTone { Normal, Muted }

public enum SettingsButtonKind { Standard, Primary }

public static class SettingsMotion
{
    /// <summary>Read each time the kit would animate; true skips the animation.</summary>
    public static Func<bool> Reduced { get; set; } = () => false;
}
