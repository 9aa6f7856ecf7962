/*
 * Shows the time as digital text, flip cards or an analog face, in local time or a configured
 * Windows time zone. While attached, the widget holds the shared Ticker. Each tick cuts the
 * current time down to what the face shows (whole seconds or whole minutes) and rebuilds only when
 * that differs from _shown and the widget is visible. Rebuild formats the time parts in the
 * current culture and passes them to one of three face builders. A Viewbox then scales the result
 * into the widget.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Ui;
using Orientation = System.Windows.Controls.Orientation;

namespace SyveTix.Windows.Widgets;

/// <summary>The time, digital, flip or analog, in local time or a chosen Windows time zone.</summary>
public sealed class ClockWidget : WidgetBase
{
    /// <summary>The time last drawn, cut to what is shown, so a tick redraws only when the face changes.</summary>
    private DateTime _shown;

    public ClockWidget(WidgetModel m) : base(m) { }
    protected override void OnAttach() { Ticker.Tick += OnTick; Ticker.Retain(); }
    /// <summary>
    /// Unsubscribing and releasing together keeps the Ticker's count matched to attached widgets.
    /// </summary>
    protected override void OnDetach() { Ticker.Tick -= OnTick; Ticker.Release(); }

    /// <summary>
    /// Read from the config on every access, so toggling seconds changes both the face and the rate
    /// of redraws.
    /// </summary>
    private bool Seconds => Model.Config.Bool("seconds");

    private void OnTick(DateTime _)
    {
        // When the widget is hidden, _shown keeps its old value, so the first visible tick after
        // the face changes redraws it.
        if (Model.IsVisibleOnScreen && Shown(Now()) != _shown) Rebuild();
    }

    /// <summary>
    /// Example: 10:42:37.6 becomes 10:42:37.0 with seconds on, and 10:42:00.0 with seconds off. The
    /// face then redraws once per second or once per minute.
    /// </summary>
    private DateTime Shown(DateTime t) => Seconds ? t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond)) : t.AddTicks(-(t.Ticks % TimeSpan.TicksPerMinute));

    /// <summary>An empty or unknown zone id means local time.</summary>
    private DateTime Now()
    {
        // A Windows time zone id. A blank value skips the lookup entirely.
        var id = Model.Config.Str("timezone").Trim();
        if (id.Length == 0) return DateTime.Now;
        // An id that is unknown or invalid on this machine falls back to local time rather than
        // failing the tick.
        try { return TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.FindSystemTimeZoneById(id)); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return DateTime.Now; }
    }

    protected override void Rebuild()
    {
        var now = Now();
        // Taken from the same moment that is drawn, so the next tick compares against exactly what
        // is on screen.
        _shown = Shown(now);
        var culture = CultureInfo.CurrentCulture;
        var h24 = Model.Config.Bool("use24h");
        // A bare "h" would be read as a standard format string; the % makes it the custom hour, 1
        // to 12 without a leading zero.
        var hours = now.ToString(h24 ? "HH" : "%h", culture);
        var minutes = now.ToString("mm", culture);
        var seconds = now.ToString("ss", culture);
        // In 24-hour mode the suffix is empty, and every face builder skips it.
        var ampm = h24 ? "" : now.ToString("tt", culture);

        var dock = new DockPanel();
        var title = Model.Config.Str("title");
        if (title.Length > 0)
        {
            var t = Title(title, Theme);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(t, Dock.Top);
            dock.Children.Add(t);
        }
        // The date line is shown unless the config turns it off.
        if (Model.Config.Bool("showDate", true))
        {
            // The title and date are docked before the face is added, because a DockPanel's last
            // child fills whatever space is left.
            var date = Text(now.ToString("dddd, d MMMM", culture), 12, FontWeights.SemiBold, Secondary);
            date.HorizontalAlignment = HorizontalAlignment.Center;
            date.Margin = new Thickness(0, 4, 0, 0);
            DockPanel.SetDock(date, Dock.Bottom);
            dock.Children.Add(date);
        }
        // Any style other than flip or analog falls back to digital.
        UIElement face = Model.Config.Str("style", "digital") switch
        {
            "flip" => Flip(hours, minutes, Seconds ? seconds : null, ampm),
            "analog" => Analog(now),
            _ => Digital(hours + ":" + minutes + (Seconds ? ":" + seconds : ""), ampm),
        };
        // Every face is drawn at fixed sizes, and the Viewbox scales it up or down to fit the
        // widget.
        dock.Children.Add(new Viewbox { Child = face, StretchDirection = StretchDirection.Both });
        Content = dock;
    }

    private static UIElement Digital(string time, string ampm)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Text(time, 48, FontWeights.SemiBold));
        // The AM/PM suffix is smaller and sits on the digits' baseline side.
        if (ampm.Length > 0) row.Children.Add(Text(" " + ampm, 18, FontWeights.SemiBold).Also(t => t.VerticalAlignment = VerticalAlignment.Bottom));
        return row;
    }

    /// <summary>Each digit pair on its own card, split by a hairline like a flip clock.</summary>
    private UIElement Flip(string hours, string minutes, string? seconds, string ampm)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        void Card(string pair)
        {
            // The Grid stacks its children in order: the dark card, then the digits, then a
            // one-pixel line across the middle.
            var card = new Grid { Width = 64, Height = 72, Margin = new Thickness(3, 0, 3, 0) };
            card.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = Brush("#000000", IsDark(Theme) ? 0.35 : 0.12) });
            card.Children.Add(Text(pair, 44, FontWeights.Bold).Also(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }));
            card.Children.Add(new Border { Height = 1, Background = Brush("#000000", 0.35), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(card);
        }
        // "%h" gives "9" at nine o'clock, so it is padded to "09" to fill the card like the other
        // pairs.
        Card(hours.PadLeft(2, '0'));
        Card(minutes);
        if (seconds is not null) Card(seconds);
        if (ampm.Length > 0) row.Children.Add(Text(ampm, 14, FontWeights.Bold, Secondary).Also(t => { t.VerticalAlignment = VerticalAlignment.Bottom; t.Margin = new Thickness(4, 0, 0, 0); }));
        return row;
    }

    /// <summary>A round face on a 100-unit canvas with 12 marks, hour and minute hands, and a second hand with seconds on.</summary>
    private UIElement Analog(DateTime now)
    {
        var fg = Foreground(Theme);
        var canvas = new Canvas { Width = 100, Height = 100 };
        canvas.Children.Add(new Ellipse { Width = 100, Height = 100, Fill = Brush("#808080", 0.12), Stroke = Secondary, StrokeThickness = 1.5 });
        // A mark every 30°, from radius 42 to 47. The four marks where i % 3 == 0 (12, 3, 6 and 9)
        // are thicker.
        for (var i = 0; i < 12; i++) canvas.Children.Add(Hand(i * 30, 42, 47, i % 3 == 0 ? 2.5 : 1.2, Secondary));
        // The hour hand advances with the minutes. At 3:30 it points at (3 + 30/60) × 30 = 105°;
        // the negative start gives it a short tail past the centre.
        canvas.Children.Add(Hand((now.Hour % 12 + now.Minute / 60.0) * 30, -6, 26, 4, fg));
        // The minute hand advances with the seconds, so at 30:15 it points at (30 + 15/60) × 6 =
        // 181.5°.
        canvas.Children.Add(Hand((now.Minute + now.Second / 60.0) * 6, -6, 38, 2.5, fg));
        // The second hand moves in whole 6° steps, one per tick.
        if (Seconds) canvas.Children.Add(Hand(now.Second * 6, -10, 42, 1.2, Accent));
        // A 6×6 dot placed at 47,47 is centred on the canvas centre, 50,50, covering where the
        // hands meet.
        canvas.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = Accent }.Also(e => { Canvas.SetLeft(e, 47); Canvas.SetTop(e, 47); }));
        return canvas;
    }

    /// <summary>A line along the given angle (clockwise from 12) from one radius to another.</summary>
    private static Line Hand(double degrees, double from, double to, double thickness, Brush brush)
    {
        // Screen y grows downward, so x = 50 + r·sin and y = 50 − r·cos. For example, 90° with r =
        // 40 ends at (90, 50), pointing at three o'clock.
        var a = degrees * Math.PI / 180;
        return new Line
        {
            X1 = 50 + from * Math.Sin(a), Y1 = 50 - from * Math.Cos(a),
            X2 = 50 + to * Math.Sin(a), Y2 = 50 - to * Math.Cos(a),
            Stroke = brush, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };
    }
}
