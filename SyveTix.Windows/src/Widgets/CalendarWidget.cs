/*
 * Draws the current month as a seven-column grid: weekday initials first, then blank cells, then
 * the day numbers, with today filled in the accent colour. While attached, the widget holds the
 * shared one-second Ticker. Each tick compares the date with the day last drawn, and the grid is
 * rebuilt only when the date has moved on and the widget is visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Ui;

namespace SyveTix.Windows.Widgets;

/// <summary>This month: weekday initials and the days in a grid, today in the accent colour.</summary>
public sealed class CalendarWidget : WidgetBase
{
    /// <summary>
    /// The date Rebuild last drew. OnTick compares each tick's date with it to spot a new day.
    /// </summary>
    private DateTime _day;

    public CalendarWidget(WidgetModel m) : base(m) { }
    /// <summary>
    /// Retain and Release are paired with the handler, so the shared timer is enabled only while
    /// some widget still holds it.
    /// </summary>
    protected override void OnAttach() { Ticker.Tick += OnTick; Ticker.Retain(); }
    protected override void OnDetach() { Ticker.Tick -= OnTick; Ticker.Release(); }
    /// <summary>Turns to the new day, and so the new month, on its own.</summary>
    private void OnTick(DateTime d) { if (d.Date != _day && Model.IsVisibleOnScreen) Rebuild(); }

    protected override void Rebuild()
    {
        var today = DateTime.Today;
        // Set only here, so a day that passes while the widget is hidden leaves this value stale.
        // The first visible tick after that redraws the grid.
        _day = today;
        var culture = CultureInfo.CurrentCulture;
        var first = new DateTime(today.Year, today.Month, 1);
        // DayOfWeek counts Sunday as 0 and Monday as 1, so this value is also the offset of the
        // first column.
        var firstDay = Model.Config.Bool("mondayFirst") ? DayOfWeek.Monday : DayOfWeek.Sunday;

        var dock = new DockPanel();
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        header.Children.Add(Text(first.ToString("MMMM", culture), 14, FontWeights.Bold, Accent));
        header.Children.Add(Text(" " + first.ToString("yyyy", culture), 14, FontWeights.SemiBold, Secondary));
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        var grid = new UniformGrid { Columns = 7 };
        for (var i = 0; i < 7; i++)
        {
            // ShortestDayNames is indexed from Sunday. With Monday first, i = 6 gives (1 + 6) % 7
            // = 0, which puts Sunday in the last column.
            var name = culture.DateTimeFormat.ShortestDayNames[((int)firstDay + i) % 7];
            grid.Children.Add(Cell(Text(name[..1].ToUpper(culture), 10, FontWeights.Bold, Secondary)));
        }
        // Blank cells up to the month's first weekday.
        for (var i = ((int)first.DayOfWeek - (int)firstDay + 7) % 7; i > 0; i--) grid.Children.Add(new Border());
        // Day 1 follows the blank cells. For a month starting on a Wednesday (3) with Monday
        // first, (3 - 1 + 7) % 7 = 2 blanks come first, and day 1 sits under Wednesday.
        for (var d = 1; d <= DateTime.DaysInMonth(today.Year, today.Month); d++)
        {
            var isToday = d == today.Day;
            // A null foreground lets the day number inherit the widget's colour. Only today is
            // forced white, to stand on the accent fill.
            var label = Text(d.ToString(culture), 11, isToday ? FontWeights.Bold : FontWeights.Normal, isToday ? System.Windows.Media.Brushes.White : null);
            var cell = Cell(label);
            if (isToday) { cell.Background = Accent; cell.CornerRadius = new CornerRadius(20); }
            grid.Children.Add(cell);
        }
        // The Viewbox scales the fixed-size grid to the widget's size, keeping it pinned to the
        // top under the header.
        dock.Children.Add(new Viewbox { Child = grid, StretchDirection = StretchDirection.Both, VerticalAlignment = VerticalAlignment.Top });
        Content = dock;
    }

    private static Border Cell(TextBlock t)
    {
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        // A fixed 24×20 cell gives the grid a set natural size for the Viewbox to scale.
        return new Border { Child = t, Width = 24, Height = 20, Margin = new Thickness(1) };
    }
}
