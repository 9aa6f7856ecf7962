/*
 * Three clock widgets: a stopwatch with laps, a countdown to a configured date, and bars that show
 * how much of the day, week, month and year has passed. The stopwatch keeps its time in an
 * in-memory Stopwatch and runs a 50 ms timer that rewrites only the elapsed text, while its
 * buttons rebuild the whole view. The countdown and progress widgets subscribe to Ticker on attach
 * and unsubscribe on detach, pairing each Retain with a Release, and rebuild on selected seconds
 * only while visible. All three compute what they show from the clock at rebuild time.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Ui;
using Brushes = System.Windows.Media.Brushes;

namespace SyveTix.Windows.Widgets;

public sealed class StopwatchWidget : WidgetBase
{
    private TextBlock? _display;
    private readonly Stopwatch _sw = new();
    private readonly List<TimeSpan> _laps = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };

    /// <summary>
    /// The tick handler does nothing until Rebuild has created the display text.
    /// </summary>
    public StopwatchWidget(WidgetModel m) : base(m) { _timer.Tick += (_, _) => { if (_display is not null) _display.Text = Format(_sw.Elapsed); }; }
    // A stopwatch still running when the widget comes back resumes its display.
    protected override void OnAttach() { if (_sw.IsRunning) _timer.Start(); }
    protected override void OnDetach() => _timer.Stop();

    /// <summary>
    /// Under an hour, 83.456 seconds shows as "01:23.45"; from one hour on, an hours field is added
    /// in front.
    /// </summary>
    private static string Format(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString("h\\:mm\\:ss\\.ff", System.Globalization.CultureInfo.InvariantCulture)
        : t.ToString("mm\\:ss\\.ff", System.Globalization.CultureInfo.InvariantCulture);

    protected override void Rebuild()
    {
        var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _display = Text(Format(_sw.Elapsed), 32, FontWeight.FromOpenTypeWeight(500), null);
        _display.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        panel.Children.Add(_display);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // The left button records a lap while running and clears everything while stopped. Each
        // press rebuilds, so both buttons swap their labels.
        row.Children.Add(FlatButton(_sw.IsRunning ? "Lap" : "Reset", () =>
        {
            // Laps store the total elapsed time at that moment, newest first.
            if (_sw.IsRunning) _laps.Insert(0, _sw.Elapsed);
            else { _sw.Reset(); _laps.Clear(); }
            Rebuild();
        }, 12));
        row.Children.Add(FlatButton(_sw.IsRunning ? "Stop" : "Start", () =>
        {
            if (_sw.IsRunning) { _sw.Stop(); _timer.Stop(); }
            else { _sw.Start(); _timer.Start(); }
            Rebuild();
        }, 12));
        panel.Children.Add(row);
        // Only the five newest laps are listed, numbered from the count down: with 7 laps these
        // are Lap 7 to Lap 3.
        for (int i = 0; i < Math.Min(_laps.Count, 5); i++)
            panel.Children.Add(Text($"Lap {_laps.Count - i}   {Format(_laps[i])}", 11, foreground: Secondary));
        Content = panel;
    }
}

/// Days, hours and minutes left until a target date.
public sealed class CountdownWidget : WidgetBase
{
    public CountdownWidget(WidgetModel m) : base(m) { }
    protected override void OnAttach() { Ticker.Tick += OnTick; Ticker.Retain(); }
    protected override void OnDetach() { Ticker.Tick -= OnTick; Ticker.Release(); }
    /// <summary>
    /// Rebuilds at seconds 0 and 30 of each minute while visible, which keeps the minute figure
    /// current.
    /// </summary>
    private void OnTick(DateTime d) { if (d.Second % 30 == 0 && Model.IsVisibleOnScreen) Rebuild(); }

    private DateTime Target
    {
        get
        {
            double t = Model.Config.Num("target");
            // The target is a Unix time in seconds. Zero, negative values or values of 4e10 and
            // above fall back to thirty days from today.
            return t is > 0 and < 4e10 ? DateTimeOffset.FromUnixTimeSeconds((long)t).LocalDateTime : DateTime.Today.AddDays(30);
        }
    }

    protected override void Rebuild()
    {
        var span = Target - DateTime.Now;
        var panel = new StackPanel();
        panel.Children.Add(Title(Model.Config.Str("title", "Countdown"), Theme));
        if (span <= TimeSpan.Zero)
        {
            panel.Children.Add(Text("It's here! 🎉", 24, FontWeights.Bold));
        }
        else
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            void Part(int v, string l, System.Windows.Media.Brush? c = null)
            {
                var cell = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
                cell.Children.Add(Text(v.ToString(System.Globalization.CultureInfo.CurrentCulture), 30, FontWeights.Bold, c));
                cell.Children.Add(Text(l, 10, FontWeight.FromOpenTypeWeight(600), Secondary));
                row.Children.Add(cell);
            }
            // Days are whole days, truncated; hours and minutes are the remainders, so 2 days 5 h
            // 30 min 40 s shows 2, 5 and 30.
            Part((int)span.TotalDays, "days", Accent);
            Part(span.Hours, "hrs");
            Part(span.Minutes, "min");
            panel.Children.Add(row);
        }
        panel.Children.Add(Text(Target.ToString("dddd, d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture), 11, foreground: Secondary));
        Content = panel;
    }
}

/// How far through today / this week / this month / this year we are.
public sealed class ProgressWidget : WidgetBase
{
    public ProgressWidget(WidgetModel m) : base(m) { }
    protected override void OnAttach() { Ticker.Tick += OnTick; Ticker.Retain(); }
    protected override void OnDetach() { Ticker.Tick -= OnTick; Ticker.Release(); }
    /// <summary>
    /// Rebuilds once a minute, at second 0, while visible.
    /// </summary>
    private void OnTick(DateTime d) { if (d.Second == 0 && Model.IsVisibleOnScreen) Rebuild(); }

    protected override void Rebuild()
    {
        var now = DateTime.Now;
        // Shifts DayOfWeek so Monday is 0 and Sunday is 6.
        int dow = ((int)now.DayOfWeek + 6) % 7; // monday-first
        var dayStart = now.Date;
        var weekStart = now.Date.AddDays(-dow);
        var monthStart = new DateTime(now.Year, now.Month, 1);
        var yearStart = new DateTime(now.Year, 1, 1);
        // Fraction of the span from a to b that has passed by now; at 18:00 the day gives 0.75.
        double Frac(DateTime a, DateTime b) => (now - a).TotalSeconds / (b - a).TotalSeconds;

        var s = new StackPanel();
        s.Children.Add(Title(Model.Config.Str("title", "Progress"), Theme));
        void Line(string label, double v)
        {
            var h = new DockPanel();
            var pct = Text($"{v * 100:0}%", 11, FontWeight.FromOpenTypeWeight(700), Accent);
            DockPanel.SetDock(pct, Dock.Right);
            h.Children.Add(pct);
            h.Children.Add(Text(label, 11, FontWeight.FromOpenTypeWeight(600)));
            s.Children.Add(h);
            s.Children.Add(new System.Windows.Controls.ProgressBar { Value = v * 100, Height = 5, Foreground = Accent, Background = Brush("#808080", 0.25), BorderThickness = new Thickness(0), Margin = new Thickness(0, 2, 0, 7) });
        }
        Line("Today", Frac(dayStart, dayStart.AddDays(1)));
        Line("This week", Frac(weekStart, weekStart.AddDays(7)));
        // Month and year lengths come from AddMonths and AddYears, so months of 28 to 31 days and
        // leap years are measured as they are.
        Line(now.ToString("MMMM", System.Globalization.CultureInfo.CurrentCulture), Frac(monthStart, monthStart.AddMonths(1)));
        Line(now.Year.ToString(System.Globalization.CultureInfo.CurrentCulture), Frac(yearStart, yearStart.AddYears(1)));
        Content = s;
    }
}
