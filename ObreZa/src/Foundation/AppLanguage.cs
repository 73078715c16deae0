using System.Globalization;

namespace ObreZa.Foundation;

/// <summary>
/// Which UI language the app speaks: one of <see cref="Languages"/>, with
/// English as the fallback.
/// </summary>
public static class AppLanguage
{
    /// <summary>The supported languages, as (cultureName, displayName). Kept in
    /// this fixed order so the picker is stable across runs.</summary>
    public static readonly IReadOnlyList<(string Code, string NativeName)> Languages =
    [
        ("en", "English"),
        ("de", "Deutsch"),
        ("fr", "Français"),
        ("es", "Español"),
        ("it", "Italiano"),
        ("pt-BR", "Português (Brasil)"),
        ("ja", "日本語"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ko", "한국어"),
        ("el", "Ελληνικά"),
    ];

    /// <summary>
    /// The process UI culture until Apply runs, so Code reported before Apply reflects the OS, not
    /// the saved choice.
    /// </summary>
    public static CultureInfo Current { get; private set; } = CultureInfo.CurrentUICulture;

    /// <summary>
    /// The culture the UI must load before it is built — the in-app choice,
    /// else the OS environment, else the current UI culture.
    /// </summary>
    public static CultureInfo Pending() => Chosen() ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;

    /// <summary>Resolve the culture that should be active and put the UI on it.
    /// The one thing that may CHOOSE a culture — and it only consults
    /// <see cref="Chosen"/> and the process's real environment. Everything
    /// that merely REPORTS the language goes through <see cref="Code"/> or
    /// <see cref="Shown"/>, which have no way to change it.</summary>
    public static void Apply()
    {
        var culture = Chosen() ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;
        Current = culture;
        // DefaultThreadCurrentUICulture covers threads that have not set their own;
        // CurrentUICulture covers this one, which already has.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // Resource lookups pass this culture explicitly, so they follow it on any thread.
        Resources.Strings.Culture = culture;
    }

    /// <summary>The translation for <paramref name="key"/> in the active culture,
    /// falling back to the neutral resources when the active table misses it.
    /// Single-# gettext keys can't be property accessors in C#, so this is
    /// the call surface.</summary>
    public static string Text(string key) =>
        Resources.Strings.ResourceManager.GetString(key, Resources.Strings.Culture)!;

    /// <summary>The code of the culture the app is SHOWING right now — one of
    /// <see cref="Languages"/>. Unlike applying it, this cannot fail and has
    /// no effect: every place that reports the language goes through this one
    /// method.</summary>
    public static string Code => Shown(Current);

    /// <summary>The code of a culture's nearest language in
    /// <see cref="Languages"/>, walking up its parents; everything not in
    /// the list is reported in English.</summary>
    public static string Shown(CultureInfo culture)
    {
        // Walks up to the invariant culture, whose name is empty. "de-AT" misses, its parent "de"
        // matches and gives "de". "pt-PT" reaches "pt", then invariant, and so falls to "en".
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
            foreach (var (code, _) in Languages)
                if (string.Equals(code, c.Name, StringComparison.OrdinalIgnoreCase))
                    return code;
        // The list's own spelling is returned, never the culture's, because the match ignores
        // case.
        return "en";
    }

    /// <summary>
    /// Uses the environment locale, else the UI culture. The in-app language choice is not
    /// consulted here.
    /// </summary>
    public static string DefaultTranslateTarget() =>
        Core.Translation.DefaultTargetFor(FromEnvironment()?.Name ?? CultureInfo.CurrentUICulture.Name, UserLanguages());

    internal static IEnumerable<string> UserLanguages()
    {
        var languages = new List<string>();
        // LANGUAGE entries come first, in their priority order, each run through FromLocale.
        foreach (var entry in (Environment.GetEnvironmentVariable("LANGUAGE") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
            languages.Add(FromLocale(entry)?.Name!);
        try
        {
            // gsettings can be missing (non-GNOME or minimal systems). Then Process.Start throws
            // Win32Exception, caught below, and only the LANGUAGE entries are returned.
            using var gsettings = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "gsettings", "get org.gnome.desktop.input-sources sources")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            // Waits at most 1.5 s. If gsettings has not exited by then, it is killed and none of
            // its output is used.
            if (gsettings is not null && gsettings.WaitForExit(1500))
                languages.AddRange(InputSourceLanguages(gsettings.StandardOutput.ReadToEnd()));
            else gsettings?.Kill();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
        // LANGUAGE entries first, then keyboard languages in input-source order. A language can
        // appear twice.
        return languages;
    }

    /// <summary>The keyboard layouts and input methods of a GSettings
    /// input-source list, turned into the languages they can type — in the
    /// order the list gives them.</summary>
    internal static IEnumerable<string> InputSourceLanguages(string sources)
    {
        // Matches tuples such as ('xkb', 'de+nodeadkeys') or ('ibus', 'mozc-jp'). Any other source
        // type is ignored.
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(sources, @"\('(xkb|ibus)', '([^']+)'\)"))
        {
            // Drops the variant after '+': "de+nodeadkeys" gives "de", "ch+fr" gives "ch".
            var layout = match.Groups[2].Value.Split('+')[0];
            // xkb sources map by exact layout code; ibus sources map by a substring of the engine
            // name.
            var language = match.Groups[1].Value == "xkb" ? layout switch
            {
                "gr" => "el",
                "de" or "at" or "ch" => "de",
                "fr" or "be" => "fr",
                "es" or "latam" => "es",
                "it" => "it",
                "br" => "pt-BR",
                "jp" => "ja",
                "kr" => "ko",
                "cn" => "zh-Hans",
                "tw" => "zh-Hant",
                "gb" or "us" => "en",
                _ => null,
            } : layout switch
            {
                var value when value.Contains("mozc") || value.Contains("anthy") || value.Contains("kkc") => "ja",
                var value when value.Contains("hangul") => "ko",
                var value when value.Contains("chewing") || value.Contains("cangjie") || value.Contains("quick") => "zh-Hant",
                var value when value.Contains("pinyin") || value.Contains("rime") => "zh-Hans",
                _ => null,
            };
            // Layouts and engines with no mapped language are skipped, not reported as English.
            if (language is not null) yield return language;
        }
    }

    private static CultureInfo? Chosen()
    {
        var code = Preferences.Shared.Language;
        // Empty or unset means "follow the system", so the environment decides.
        if (string.IsNullOrEmpty(code)) return null;
        // A saved code the runtime does not know falls through to the environment instead of
        // failing startup.
        try { return CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { return null; }
    }

    internal static CultureInfo? FromEnvironment()
    {
        // LANGUAGE carries a priority-ORDERED list and is GNU gettext's own
        // dominance order; the LC_* variables set one category each; LANG is
        // the fallback default.
        //
        // Entries the tables don't carry are skipped, not adopted: a
        // malformed stray entry must not shadow the language the system's
        // next entry asks for.
        foreach (var variable in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            var raw = Environment.GetEnvironmentVariable(variable);
            // An empty variable is treated like an unset one, so the next variable is tried.
            if (string.IsNullOrEmpty(raw)) continue;
            foreach (var locale in raw.Split(':', StringSplitOptions.RemoveEmptyEntries))
                if (FromLocale(locale) is { } culture) return culture;
        }
        return null;
    }

    /// <summary>A POSIX locale (language_TERRITORY.codeset@modifier) into an
    /// adopted <see cref="CultureInfo"/>, or null when unadopted. Codeset and
    /// modifier say nothing about language and are dropped; underscores become
    /// dashes; Chinese regions map to Simplified or Traditional script.</summary>
    internal static CultureInfo? FromLocale(string locale)
    {
        // "de_DE.UTF-8@euro" gives "de_DE". "C" and "POSIX" name no language, so they yield null.
        var language = locale.Split('.', '@')[0];
        if (language is "" or "C" or "POSIX") return null;
        language = language.Replace('_', '-');

        // Region-tagged Chinese is mapped to a script: "zh_TW" gives "zh-Hant", and bare "zh" or
        // "zh_CN" gives "zh-Hans".
        language = language switch
        {
            "zh-TW" or "zh-HK" or "zh-MO" => "zh-Hant",
            "zh-CN" or "zh-SG" or "zh" => "zh-Hans",
            _ => language,
        };
        // An unknown tag becomes null, so FromEnvironment moves on to the next entry instead of
        // adopting it.
        try { return CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { return null; }
    }
}
