using System.Reflection;

namespace ObreZa.Foundation;

/// <summary>What the app knows of itself and where it keeps its files.</summary>
public static class AppInfo
{
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    public static string Copyright =>
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>The program itself, for a restart.</summary>
    public static string ExecutablePath => Environment.ProcessPath ?? "obreza";

    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    static string Xdg(string variable, string fallback) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } path ? path : Path.Combine(Home, fallback);

    public static string CacheHome => Xdg("XDG_CACHE_HOME", ".cache");

    /// <summary>Settings and data; replaced for demo and UI-test runs.</summary>
    public static string SettingsFolder { get; private set; } = Path.Combine(Xdg("XDG_CONFIG_HOME", ".config"), "ObreZa");

    public static string LocalDataFolder { get; private set; } = Path.Combine(Xdg("XDG_DATA_HOME", ".local/share"), "ObreZa");

    /// <summary>Keeps settings and data in <paramref name="folder"/>, before anything reads them.</summary>
    public static void UseSettingsFolder(string folder)
    {
        SettingsFolder = folder;
        LocalDataFolder = folder;
    }
}
