using Avalonia;
using Avalonia.Media;

namespace ObreZa.Foundation;

/// <summary>The app's accent colour, with the lighter and darker steps the theme reads.</summary>
public static class AppAccent
{
    public static Color Value { get; } = Color.FromRgb(0x1F, 0x6F, 0xD0);

    public static void Apply(Application app)
    {
        app.Resources["SystemAccentColor"] = Value;
        // Steps of a fifth towards white and towards black.
        for (int step = 1; step <= 3; step++)
        {
            app.Resources[$"SystemAccentColorLight{step}"] = Mix(Colors.White, step / 5.0);
            app.Resources[$"SystemAccentColorDark{step}"] = Mix(Colors.Black, step / 5.0);
        }
    }

    static Color Mix(Color with, double amount) => Color.FromRgb(
        (byte)Math.Round(Value.R + (with.R - Value.R) * amount),
        (byte)Math.Round(Value.G + (with.G - Value.G) * amount),
        (byte)Math.Round(Value.B + (with.B - Value.B) * amount));
}
