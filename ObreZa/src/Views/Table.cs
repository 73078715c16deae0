/*
 * Table<T> shows a header row above a ListBox and builds both the header and every row with the
 * same Cells method from the shared column list, so they get identical column definitions. Each
 * Column record supplies a header, a width, a text selector, a monospace flag and an optional
 * brush key. The widest column becomes the star column that takes the leftover space, and the rest
 * keep fixed widths.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObreZa.Views;

/// A table with a header row. Every cell is laid out by a Grid with the same
/// columns as the header, so headers and cells line up at any width, unlike
/// Menu or ComboBox items, which are measured one at a time and may differ
/// between rows.
internal sealed class Table<T> : DockPanel where T : class
{
    readonly IReadOnlyList<Column> _columns;
    public Avalonia.Controls.ListBox List { get; } = new() { Background = Brushes.Transparent };

    public Table(IReadOnlyList<Column> columns, double height, SelectionMode selection = SelectionMode.Single)
    {
        _columns = columns;
        var header = Cells(columns.Select(c => HeaderCell(c.Header)).ToList());
        header.Margin = new Thickness(9, 0, 9, 4);
        var rule = new Border { Height = 1 };
        Palette.Brush(rule, Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        var headerPanel = new StackPanel { Children = { header, rule } };
        SetDock(headerPanel, Dock.Top);
        Children.Add(headerPanel);

        List.Height = height;
        List.SelectionMode = selection;
        List.Classes.Add("table");
        // A null item gets an empty TextBlock instead of a row grid.
        List.ItemTemplate = new FuncDataTemplate<T>((item, _) => item is null ? new TextBlock() : RowFor(item));
        // With horizontal scrolling off, rows are held to the viewport width, so the star column
        // shrinks and trims its text instead of overflowing.
        ScrollViewer.SetHorizontalScrollBarVisibility(List, ScrollBarVisibility.Disabled);
        Children.Add(List);
    }

    public IEnumerable<T>? Items
    {
        // Returns null when the ListBox's source is not an IEnumerable<T>.
        get => List.ItemsSource as IEnumerable<T>;
        set => List.ItemsSource = value;
    }

    /// <summary>
    /// An empty sequence stands in when SelectedItems is null.
    /// </summary>
    public IEnumerable<T> Selected => List.SelectedItems?.OfType<T>() ?? [];

    static TextBlock HeaderCell(string text)
    {
        var cell = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
        Palette.Brush(cell, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return cell;
    }

    Grid RowFor(T item)
    {
        var cells = new List<Control>();
        foreach (var column in _columns)
        {
            var text = column.Text(item);
            var cell = new TextBlock
            {
                Text = text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0),
                FontSize = 13
            };
            if (column.Monospace) cell.FontFamily = Ui.Monospace;
            var key = column.BrushKey?.Invoke(item);
            if (key is not null) Palette.Brush(cell, TextBlock.ForegroundProperty, key);
            if (text.Length > 0) ToolTip.SetTip(cell, text);
            cells.Add(cell);
        }
        var grid = Cells(cells);
        // The accessible name joins the non-empty cell texts with commas, for example "a.txt, 12
        // KB", and skips blank columns.
        AutomationProperties.SetName(grid, string.Join(", ", _columns.Select(c => c.Text(item)).Where(t => t.Length > 0)));
        return grid;
    }

    /// <summary>
    /// The cells list must hold at least one control per column, because it is indexed by column
    /// position.
    /// </summary>
    Grid Cells(IReadOnlyList<Control> cells)
    {
        var grid = new Grid();
        var grow = 0;
        // The strict greater-than keeps the first of several equally wide columns. With widths 80,
        // 200 and 200, column 1 stretches with a minimum width of Math.Min(200, 120) = 120.
        for (var i = 1; i < _columns.Count; i++)
            if (_columns[i].Width > _columns[grow].Width) grow = i;
        for (var i = 0; i < _columns.Count; i++)
        {
            grid.ColumnDefinitions.Add(i == grow
                ? new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = Math.Min(_columns[i].Width, 120) }
                : new ColumnDefinition(new GridLength(_columns[i].Width)));
            cells[i].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    public sealed record Column(string Header, double Width, Func<T, string> Text, bool Monospace = false, Func<T, string>? BrushKey = null);
}
