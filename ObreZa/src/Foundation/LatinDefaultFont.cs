using ObreZa.Core;
using SkiaSharp;

namespace ObreZa.Foundation;

/// <summary>What the un-chosen default font is for, decided once.
///
/// This app is written Latin-first, but on a Chinese-first system the
/// default resolves to a CJK face, so European type set in the default face
/// inherits a CJK one and its metrics. So the default is a Latin font
/// (a system default that is a CJK face counts as not drawing Latin).
/// </summary>
public static class LatinDefaultFont
{
    /// <summary>The Latin faces tried, in order.</summary>
    public static readonly string[] Candidates = [
        "Noto Sans", // Google's Latin font
        "DejaVu Sans", // Open source linux desktop UI font
        "Liberation Sans", // Open source Fedora font
        "Cantarell", // GNOME Fedora font
        "Ubuntu Sans", // Canonical default font
    ];

    /// <summary>True when the face covers CJK. A locale probe cannot be the
    /// test: a non-English OS may ship a font with every glyph but no locale
    /// entry for it.</summary>
    public static bool IsCjk(string? family) =>
        !string.IsNullOrEmpty(family) && (
            family.Contains("CJK", StringComparison.OrdinalIgnoreCase)
            || family.StartsWith("Source Han", StringComparison.OrdinalIgnoreCase)
            || new[] { "ja", "ko", "zh-Hans", "zh-Hant" }
                .SelectMany(language => FontFallbacks.Cjk(language))
                .Contains(family, StringComparer.OrdinalIgnoreCase));

    /// <summary>The preferred Latin face: null when the system's face is set
    /// and not CJK, so the system default stands; otherwise the first
    /// candidate that is installed, or null when none is.</summary>
    public static string? Choose(string? systemDefault, Func<string, bool> installed) =>
        !string.IsNullOrWhiteSpace(systemDefault) && !IsCjk(systemDefault)
            ? null
            : Candidates.FirstOrDefault(installed);

    /// <summary>
    /// Never throws when native Skia is absent: null means the system default stands.
    /// </summary>
    public static string? ForThisSystem()
    {
        try
        {
            // Ask Skia, which is what's installed.
            return Choose(
                SKTypeface.Default?.FamilyName,
                name =>
                {
                    // MatchFamily can hand back a substitute face. Comparing its family name to
                    // the one asked for means only a face actually installed under that name
                    // counts, so a CJK substitute can't slip in as "Noto Sans".
                    var face = SKFontManager.Default.MatchFamily(name);
                    return face is not null && string.Equals(
                        face.FamilyName, name, StringComparison.OrdinalIgnoreCase);
                });
        }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or InvalidOperationException)
        {
            // No native SkiaSharp (headless, or a distro that ships the managed
            // package alone): the system default stands.
            return null;
        }
    }
}
