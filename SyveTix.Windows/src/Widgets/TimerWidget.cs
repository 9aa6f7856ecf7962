/*
 * Counts a focus period down against the wall clock and keeps all its state in the widget's
 * config. "endsAt" holds the Unix end time in seconds while running, "pausedLeft" holds the
 * seconds left while paused, and neither is set after a reset. Because the end time is absolute,
 * the countdown carries on while the widget is detached, though ticks only arrive while it is
 * attached. When time runs out, a tick clears both keys and plays the system asterisk sound.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Ui;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;

namespace SyveTix.Windows.Widgets;

public sealed class TimerWidget : WidgetBase
{
    public TimerWidget(WidgetModel m) : base(m) { }

    /// <summary>
    /// Minutes read with a default of 25 and bounds of 1 and 600, then converted to seconds.
    /// </summary>
    private double Duration => Model.Config.Clamped("minutes", 25, 1, 600) * 60;
    private double EndsAt => Model.Config.Num("endsAt");
    private double PausedLeft => Model.Config.Num("pausedLeft");
    private bool Running => EndsAt > 0;
    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    /// <summary>
    /// A paused value of zero falls back to the full duration.
    /// </summary>
    private double Remaining => Running ? Math.Max(0, EndsAt - Now) : (PausedLeft > 0 ? PausedLeft : Duration);

    protected override void OnAttach() { Ticker.Tick += OnTick; Ticker.Retain(); }
    protected override void OnDetach() { Ticker.Tick -= OnTick; Ticker.Release(); }
    private void OnTick(DateTime _)
    {
        if (!Running) return;
        if (Remaining <= 0) { Model.Set("endsAt", (ConfigValue?)null); Model.Set("pausedLeft", (ConfigValue?)null); System.Media.SystemSounds.Asterisk.Play(); }
        if (Model.IsVisibleOnScreen) Rebuild();
    }

    protected override void Rebuild()
    {
        double rem = Remaining;
        var grid = new Grid();
        // Rounds up, so 0.2 seconds left shows as 00:01 rather than 00:00.
        var span = TimeSpan.FromSeconds(Math.Ceiling(rem));
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(StatsWidget.Ring(1 - rem / Math.Max(Duration, 1),
            Model.Config.Str("title", "Focus"),
            span.TotalHours >= 1 ? span.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture) : span.ToString("mm\\:ss", CultureInfo.InvariantCulture),
            Accent, 90));
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(FlatButton("↺", () => { Model.Set("endsAt", (ConfigValue?)null); Model.Set("pausedLeft", (ConfigValue?)null); }, 13));
        row.Children.Add(FlatButton(Running ? "⏸" : "▶", () =>
        {
            // Pausing stores the remaining seconds. Resuming sets a new end time that many seconds
            // from now.
            if (Running) { Model.Set("pausedLeft", Remaining); Model.Set("endsAt", (ConfigValue?)null); }
            else { Model.Set("endsAt", Now + Remaining); Model.Set("pausedLeft", (ConfigValue?)null); }
        }, 13));
        panel.Children.Add(row);
        grid.Children.Add(panel);
        Content = new Viewbox { Child = grid, StretchDirection = StretchDirection.DownOnly };
    }
}
