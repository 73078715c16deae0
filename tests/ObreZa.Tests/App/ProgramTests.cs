/*
 * Checks how the program turns its command line into a single command, how settings page names
 * parse, and that every translated string table has all the neutral keys with the same
 * placeholders. It also checks that preferences round-trip through the settings folder, including
 * a corrupt file, and that the autostart desktop entry appears under XDG_CONFIG_HOME and is
 * removed again. Any global it changes is put back in a finally.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using ObreZa.Core.Shortcuts;
using ObreZa.Foundation;
using ObreZa.Platform;
using ObreZa.Resources;
using ObreZa.Views;

namespace ObreZa.Tests;

// Changes the settings folder and the environment, so it runs apart from others that do.
[Collection("Settings folder")]
public class ProgramTests
{
    [Fact]
    public void TheCommandLineBecomesOneCommandFirstMatchWinning()
    {
        Assert.Equal("show", Program.Command([]));
        Assert.Equal("background", Program.Command(["--background"]));
        // Precedence follows a fixed order of flags, not their position. --quit beats an earlier
        // --dictate, and --translate beats a later --review.
        Assert.Equal("quit", Program.Command(["--dictate", "--quit"]));
        Assert.Equal("translate", Program.Command(["--translate", "--review"]));
        Assert.Equal("settings Privacy", Program.Command(["--settings", "Privacy"]));
        // A flag after --settings is no page name.
        Assert.Equal("settings General", Program.Command(["--settings", "--background"]));
    }

    [Fact]
    public void SectionNamesParseLooselyAndUnknownOnesGiveNull()
    {
        // Surrounding spaces and letter case are ignored, so " privacy " and "OPENAI" both match.
        Assert.Equal(SettingsSection.Privacy, SettingsWindow.Parse(" privacy "));
        Assert.Equal(SettingsSection.OpenAI, SettingsWindow.Parse("OPENAI"));
        Assert.Null(SettingsWindow.Parse("nowhere"));
        Assert.Null(SettingsWindow.Parse(null));
    }

    [Fact]
    public void EveryLanguageHasItsOwnTableWithEveryKeyAndTheSamePlaceholders()
    {
        // Read without falling back to parents. The neutral table is the reference against which
        // every language is compared.
        var neutral = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!
            .Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value!);
        foreach (var (code, _) in AppLanguage.Languages.Where(language => language.Code != "en"))
        {
            // Without trying parents: the language's own table, not the neutral fallback.
            var table = Strings.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false);
            Assert.True(table is not null, code);
            foreach (var (key, text) in neutral)
                Assert.True(table.GetString(key) is { } translated && Placeholders(translated) == Placeholders(text), $"{code} {key}");
        }
        // The placeholder list is sorted, so their order may differ but their count may not. "{1}
        // of {0}" gives "{0},{1}", while "{0} {0}" gives "{0},{0}" and fails against "{0}".
        static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());
    }

    [Fact]
    public void PreferencesAreSavedOnEveryChangeAndReadBack()
    {
        // A fresh Guid folder keeps each run away from earlier settings files.
        string folder = Path.Combine(Path.GetTempPath(), $"obreza-prefs-{Guid.NewGuid():N}");
        AppInfo.UseSettingsFolder(folder);
        try
        {
            Preferences.Reload();
            Preferences.Shared.Mode = HotkeyMode.Toggle;
            Preferences.Shared.DictateKeys = "F9";
            Preferences.Shared.Language = "de";
            Guid number = ReviewWindow.Installation.InstallationNumber();

            // Reloading reads the values back from disk, which shows that each setter saved on its
            // own.
            Preferences.Reload();
            Assert.Equal(HotkeyMode.Toggle, Preferences.Shared.Mode);
            Assert.Equal("F9", Preferences.Shared.DictateKeys);
            Assert.Equal("de", Preferences.Shared.Language);
            Assert.NotEqual(Guid.Empty, number);
            // Made once, then kept.
            Assert.Equal(number, ReviewWindow.Installation.InstallationNumber());

            // A damaged file gives the defaults instead of failing the start.
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{ not json");
            Preferences.Reload();
            Assert.Equal(HotkeyMode.Hold, Preferences.Shared.Mode);
        }
        finally
        {
            Directory.Delete(folder, true);
            // Reloaded after the delete, so later tests do not see these values.
            Preferences.Reload();
        }
    }

    [Fact]
    public void StartAtSignInWritesAndRemovesTheAutostartEntry()
    {
        // The previous value is kept so the finally can restore it, even when it was unset.
        string? before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string config = Path.Combine(Path.GetTempPath(), $"obreza-autostart-{Guid.NewGuid():N}");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            Assert.False(Autostart.IsEnabled);
            Autostart.Set(true);
            Assert.True(Autostart.IsEnabled);
            // The entry is read from the autostart folder under the temporary config home.
            string entry = File.ReadAllText(Path.Combine(config, "autostart", "com.belsarel.ObreZa.desktop"));
            Assert.Contains("[Desktop Entry]", entry);
            Assert.Contains($"Exec=\"{AppInfo.ExecutablePath}\" --background", entry);

            Autostart.Set(false);
            Assert.False(Autostart.IsEnabled);
            Autostart.Set(false);   // already off: nothing to remove, no error
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
            if (Directory.Exists(config)) Directory.Delete(config, true);
        }
    }
}
