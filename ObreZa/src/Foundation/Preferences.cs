using System.Text.Json;
using System.Text.Json.Serialization;
using ObreZa.Core.Shortcuts;

namespace ObreZa.Foundation;

/// <summary>The user's choices, saved as JSON in the settings folder on every change.</summary>
public sealed class Preferences
{
    static Preferences? s_shared;

    public static Preferences Shared => s_shared ??= Load();

    static string FilePath => Path.Combine(AppInfo.SettingsFolder, "settings.json");

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    bool _loading = true;

    public HotkeyMode Mode { get; set { field = value; Save(); } } = HotkeyMode.Hold;
    public string DictateKeys { get; set { field = value; Save(); } } = Shortcut.DefaultDictate;
    public string TranslateKeys { get; set { field = value; Save(); } } = Shortcut.DefaultTranslate;
    public bool ShowWords { get; set { field = value; Save(); } }
    public string TranslateTo { get; set { field = value; Save(); } } = AppLanguage.DefaultTranslateTarget();
    /// <summary>The language the app is shown in; null follows the system.</summary>
    public string? Language { get; set { field = value; Save(); } }
    /// <summary>The microphone's source name; empty or null is the default one.</summary>
    public string? Microphone { get; set { field = value; Save(); } }
    /// <summary>"auto" or a language code.</summary>
    public string SpokenLanguage { get; set { field = value; Save(); } } = "auto";
    public bool CountInstallation { get; set { field = value; Save(); } } = true;
    /// <summary>The day of the last install count that went through, yyyy-MM-dd.</summary>
    public string? InstallCountDay { get; set { field = value; Save(); } }
    public bool CheckForUpdates { get; set { field = value; Save(); } } = true;
    public bool Welcomed { get; set { field = value; Save(); } }
    public bool ShortcutsDeclined { get; set { field = value; Save(); } }
    public Guid InstallationNumber { get; set { field = value; Save(); } }
    public bool ReviewSent { get; set { field = value; Save(); } }

    static Preferences Load()
    {
        Preferences? loaded = null;
        try
        {
            if (File.Exists(FilePath))
                loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Options);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
        loaded ??= new Preferences();
        loaded._loading = false;
        return loaded;
    }

    void Save()
    {
        if (_loading) return;
        try
        {
            Directory.CreateDirectory(AppInfo.SettingsFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { App.Log(error); }
    }

    /// <summary>Reads the file again, for tests that change the settings folder.</summary>
    internal static void Reload() => s_shared = null;
}
