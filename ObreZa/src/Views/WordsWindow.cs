using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObreZa.Views;

/// <summary>
/// The words heard so far and the microphone level, in a small window near the caret while a
/// session runs. It never takes the focus, which belongs to the field the words go to.
/// </summary>
internal sealed class WordsWindow : Window
{
    const double Wide = 420;
    readonly TextBlock _words = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, FontSize = 14 };
    readonly Border _level = new() { Height = 3, Width = 0, HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.DeepSkyBlue };
    (int X, int Y, int Width, int Height)? _caret;

    public WordsWindow()
    {
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        Width = Wide;
        SizeToContent = SizeToContent.Height;
        Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x20, 0x20, 0x20));
        Content = new StackPanel { Margin = new Thickness(12, 8), Spacing = 6, Children = { _words, _level } };
        // The height follows the words, so the place is worked out again.
        Resized += (_, _) => Place();
    }

    /// <summary>The last few lines only: the newest words are the ones to check.</summary>
    public string Words { set => _words.Text = value.Length > 240 ? "…" + value[^240..] : value; }

    public double Level { set => _level.Width = (Wide - 24) * Math.Clamp(value, 0, 1); }

    /// <summary>Below the caret (above it at the bottom of the screen); without one, at the
    /// bottom centre of the primary screen.</summary>
    public void MoveTo((int X, int Y, int Width, int Height)? caret)
    {
        _caret = caret;
        Place();
    }

    // A display without a primary output (Xvfb's) still has a first screen.
    Avalonia.Platform.Screen? Primary => Screens.Primary ?? Screens.All.FirstOrDefault();

    void Place()
    {
        var scale = DesktopScaling;
        int width = (int)(Wide * scale), height = (int)(ClientSize.Height * scale), gap = (int)(8 * scale);
        if (_caret is { } c)
        {
            var area = (Screens.ScreenFromPoint(new PixelPoint(c.X, c.Y)) ?? Primary)?.WorkingArea
                       ?? new PixelRect(c.X, c.Y, width, height);
            int y = c.Y + c.Height + gap;
            if (y + height > area.Bottom) y = c.Y - height - gap;
            Position = new PixelPoint(Math.Clamp(c.X, area.X, Math.Max(area.X, area.Right - width)), y);
        }
        else if (Primary is { } primary)
        {
            var area = primary.WorkingArea;
            Position = new PixelPoint(area.X + (area.Width - width) / 2, area.Bottom - height - 6 * gap);
        }
    }
}
