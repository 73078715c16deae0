using ObreZa.Foundation;

namespace ObreZa.Platform;

/// <summary>Start at sign-in: a desktop entry in the XDG autostart folder that starts quietly.</summary>
public static class Autostart
{
    internal static string FilePath => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "autostart", "com.belsarel.ObreZa.desktop");

    public static bool IsEnabled => File.Exists(FilePath);

    /// <summary>Writes or removes the entry; IO errors reach the caller.</summary>
    public static void Set(bool on)
    {
        string path = FilePath;
        if (!on)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"""
            [Desktop Entry]
            Type=Application
            Name=ObreZa
            Exec={Quoted(AppInfo.ExecutablePath)} --background
            Terminal=false
            X-GNOME-Autostart-enabled=true

            """);
    }

    // The desktop entry spec's quoting: a backslash is written four times, ", ` and $ are
    // escaped, and % is doubled.
    static string Quoted(string path) => "\"" + path.Replace("\\", @"\\\\").Replace("\"", "\\\"")
        .Replace("`", "\\`").Replace("$", "\\$").Replace("%", "%%") + "\"";
}
