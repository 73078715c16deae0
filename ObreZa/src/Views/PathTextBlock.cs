using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;

namespace ObreZa.Views;

/// A monospace path that never makes its column vanish. It measures the width
/// the container will actually give it and shortens by keeping characters at
/// both ends, a third at the start and the rest at the end, so the tail, which
/// is the part that identifies the file, is the last thing lost.
internal sealed class PathTextBlock : Decorator
{
    readonly TextBlock _text = new() { FontFamily = Ui.Monospace, FontSize = 13 };
    string _path = "";

    public PathTextBlock() => Child = _text;

    public string Path
    {
        get => _path;
        set
        {
            _path = value ?? "";
            ToolTip.SetTip(this, _path.Length > 0 ? _path : null);
            AutomationProperties.SetName(this, _path);
            _text.Text = _path;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var text = Fit(availableSize.Width);
        // Assigning only on change avoids new layout work when the fitted text is the same.
        if (_text.Text != text) _text.Text = text;
        return base.MeasureOverride(availableSize);
    }

    string Fit(double width)
    {
        // Infinite width has nothing to fit to, and paths under 8 characters are always shown
        // whole.
        if (double.IsInfinity(width) || _path.Length < 8 || WidthOf(_path) <= width) return _path;
        var lo = 0;
        var hi = _path.Length - 1;
        while (lo < hi)
        {
            // Binary search for the largest kept count that fits. Rounding up lets `lo = keep`
            // always advance, so the loop ends. If nothing fits, the result is the lone ellipsis.
            var keep = (lo + hi + 1) / 2;
            if (WidthOf(Shortened(keep)) <= width) lo = keep;
            else hi = keep - 1;
        }
        return Shortened(lo);
    }

    string Shortened(int keep)
    {
        // For example, keep 10 gives 3 leading characters, the ellipsis, then 7 trailing ones.
        var head = keep / 3;
        return _path[..head] + "…" + _path[^(keep - head)..];
    }

    double WidthOf(string text) => new FormattedText(
        text,
        System.Globalization.CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch),
        _text.FontSize, null).WidthIncludingTrailingWhitespace;
}
