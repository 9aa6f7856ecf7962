/*
 * Builds desktop widgets for system stats, network speed, GPU load, weather and plain-text notes.
 * The three monitor widgets subscribe to the shared SystemMonitor's Updated event and retain it in
 * OnAttach, then undo both in OnDetach, so attach and detach must stay paired. Each update
 * rebuilds the whole content, but only while the widget is visible on screen. The weather widget
 * loads on attach, again every 30 minutes and on city or unit changes, and drops replies that a
 * newer load has overtaken. The notes widget writes its text back to the model on every edit.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Services;

namespace SyveTix.Windows.Widgets;

public sealed class StatsWidget(WidgetModel m) : WidgetBase(m)
{
    protected override void OnAttach()
    {
        // Retain here is matched by Release in OnDetach; an attach without a detach leaves the
        // shared monitor retained.
        SystemMonitor.Shared.Updated += OnUpdate;
        SystemMonitor.Shared.Retain();
    }

    protected override void OnDetach()
    {
        SystemMonitor.Shared.Updated -= OnUpdate;
        SystemMonitor.Shared.Release();
    }

    void OnUpdate()
    {
        // Updates still arrive while hidden; only the rebuild is skipped.
        if (Model.IsVisibleOnScreen) Rebuild();
    }

    protected override void Rebuild()
    {
        var s = SystemMonitor.Shared.Current;
        // The floor of 1 avoids dividing by zero when no total is reported. For example, 4 GB used
        // of 8 GB gives 0.5.
        var memFrac = s.MemUsed / Math.Max(s.MemTotal, 1d);
        // Only the value "network" switches to the two speed lines; any other value, including the
        // default "rings", draws the rings.
        if (Model.Config.Str("style", "rings") == "network")
        {
            var net = new StackPanel();
            net.Children.Add(Ui.Title("Network", Theme));
            net.Children.Add(Ui.Text($"↓ {SystemMonitor.Bytes(s.NetIn, speed: true)}", 15, FontWeights.SemiBold, Accent));
            net.Children.Add(Ui.Text($"↑ {SystemMonitor.Bytes(s.NetOut, speed: true)}", 15, FontWeights.SemiBold, Ui.Brush("#FF9F0A")));
            Content = net;
        }
        else
        {
            var grid = new UniformGrid { Rows = 1 };
            grid.Children.Add(Ring(s.Cpu, "CPU", $"{s.Cpu * 100:0}%", Accent));
            grid.Children.Add(Ring(memFrac, "Memory", SystemMonitor.Bytes(s.MemUsed), Ui.Brush("#BF5AF2")));
            grid.Children.Add(Ring(s.DiskUsed, "Disk", SystemMonitor.Bytes(s.DiskFree) + " free", Ui.Brush("#FF9F0A")));
            // The battery ring appears only when a battery reading exists, and turns red below
            // 0.2, which is 20%.
            if (s.Battery is { } b)
                grid.Children.Add(Ring(b, s.Charging ? "Charging" : "Battery", $"{b * 100:0}%",
                    Ui.Brush(b < 0.2 ? "#FF453A" : "#30D158")));
            Content = grid;
        }
    }

    /// <summary>
    /// The faint full circle at opacity 0.2 is the track behind the arc. The centre number uses the
    /// unclamped value, so 1.2 shows "120" while the arc stops just short of full.
    /// </summary>
    public static System.Windows.UIElement Ring(
        double value, string label, string detail, System.Windows.Media.Brush color, double size = 50)
    {
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Ellipse { Stroke = color, StrokeThickness = 6, Opacity = 0.2 });
        // The arc is capped at 0.9999 because at 1.0 its end point equals its start point, and WPF
        // draws nothing for such an arc.
        grid.Children.Add(Arc(Math.Clamp(value, 0, 0.9999), size, color));
        grid.Children.Add(new TextBlock
        {
            Text = $"{value * 100:0}", FontSize = 13, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        var host = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        host.Children.Add(grid);
        host.Children.Add(new TextBlock
        {
            Text = label, FontSize = 10, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0)
        });
        host.Children.Add(new TextBlock
        {
            Text = detail, FontSize = 9, Opacity = 0.65,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        return host;
    }

    static System.Windows.Shapes.Path Arc(double frac, double size, System.Windows.Media.Brush color)
    {
        // Half the 6-pixel stroke is 3, so subtracting 3 keeps the stroke inside the box. With
        // size 50, r is 22 and c is 25.
        var r = size / 2 - 3;
        var c = size / 2;
        var a = frac * 2 * Math.PI;
        // The angle runs clockwise from 12 o'clock. For frac 0.25 the angle is π/2, so the end
        // point is (47, 25), the 3 o'clock point.
        var end = new System.Windows.Point(c + r * Math.Sin(a), c - r * Math.Cos(a));
        var figure = new PathFigure { StartPoint = new System.Windows.Point(c, c - r), IsClosed = false };
        // The large-arc flag is set past half a turn so the segment takes the long way round the
        // circle.
        figure.Segments.Add(new ArcSegment(end, new System.Windows.Size(r, r), 0,
            frac > 0.5, SweepDirection.Clockwise, true));
        return new System.Windows.Shapes.Path
        {
            Data = new PathGeometry([figure]), Stroke = color, StrokeThickness = 6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };
    }
}

public sealed class NetworkWidget(WidgetModel m) : WidgetBase(m)
{
    protected override void OnAttach()
    {
        SystemMonitor.Shared.Updated += OnUpdate;
        SystemMonitor.Shared.Retain();
    }

    protected override void OnDetach()
    {
        SystemMonitor.Shared.Updated -= OnUpdate;
        SystemMonitor.Shared.Release();
    }

    void OnUpdate()
    {
        if (Model.IsVisibleOnScreen) Rebuild();
    }

    protected override void Rebuild()
    {
        var s = SystemMonitor.Shared.Current;
        var warn = Ui.Brush("#FF9F0A");
        var g = new Grid();
        // Row 0 holds the title, row 1 the speeds, and the star-sized row 2 gives the sparklines
        // the remaining height.
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(Ui.Title("Network", Theme));

        var speeds = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        var up = Ui.Text($"↑ {SystemMonitor.Bytes(s.NetOut, speed: true)}", 14, FontWeights.SemiBold, warn);
        // The upload text is docked right and added first, so the download text, as the last
        // child, fills the space on the left.
        DockPanel.SetDock(up, Dock.Right);
        speeds.Children.Add(up);
        speeds.Children.Add(Ui.Text($"↓ {SystemMonitor.Bytes(s.NetIn, speed: true)}", 14, FontWeights.SemiBold, Accent));
        Grid.SetRow(speeds, 1);
        g.Children.Add(speeds);

        if (Model.Config.Bool("history", true))
        {
            // Both lines share one scale, floored at 64 KiB/s so that light traffic does not fill
            // the chart. DefaultIfEmpty stops Max from throwing on empty histories. If the highest
            // sample is 20,000, the peak is 65,536 and a sample of 32,768 plots at 0.5.
            var peak = Math.Max(s.NetInHistory.Concat(s.NetOutHistory).DefaultIfEmpty(0).Max(), 64 * 1024.0);
            var lines = new Grid();
            lines.Children.Add(Spark.Line(s.NetInHistory.Select(v => v / peak), Accent));
            lines.Children.Add(Spark.Line(s.NetOutHistory.Select(v => v / peak), warn));
            Grid.SetRow(lines, 2);
            g.Children.Add(lines);
        }
        Content = g;
    }
}

public sealed class GpuWidget(WidgetModel m) : WidgetBase(m)
{
    protected override void OnAttach()
    {
        SystemMonitor.Shared.Updated += OnUpdate;
        // This widget uses the GPU-specific retain and release pair instead of Retain and Release.
        SystemMonitor.Shared.RetainGpu();
    }

    protected override void OnDetach()
    {
        SystemMonitor.Shared.Updated -= OnUpdate;
        SystemMonitor.Shared.ReleaseGpu();
    }

    void OnUpdate()
    {
        if (Model.IsVisibleOnScreen) Rebuild();
    }

    protected override void Rebuild()
    {
        var s = SystemMonitor.Shared.Current;
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(Ui.Title("GPU", Theme));

        // Until a GPU reading exists, it shows a smaller placeholder in the secondary colour.
        var value = Ui.Text(s.Gpu is double d ? $"{d * 100:0}%" : "Reading GPU…",
            s.Gpu is null ? 12 : 26, FontWeights.SemiBold, s.Gpu is null ? Secondary : null);
        Grid.SetRow(value, 1);
        g.Children.Add(value);

        var spark = Spark.Line(s.GpuHistory, Accent);
        Grid.SetRow(spark, 2);
        g.Children.Add(spark);
        Content = g;
    }
}

/// <summary>Filled line sparkline with no axes or text. Heights are fractions.</summary>
public static class Spark
{
    /// <summary>
    /// Values are copied once into an array. Non-finite values become 0 and the rest are clamped to
    /// 0..1, where 1 is the top edge.
    /// </summary>
    public static FrameworkElement Line(IEnumerable<double> values, System.Windows.Media.Brush color)
    {
        var v = values.Select(x => double.IsFinite(x) ? Math.Clamp(x, 0, 1) : 0).ToArray();
        var host = new Grid { ClipToBounds = true, MinHeight = 16 };
        // Drawing waits for a size and is redone from scratch on every resize.
        host.SizeChanged += (_, e) =>
        {
            host.Children.Clear();
            double w = e.NewSize.Width, h = e.NewSize.Height;
            // At least two points are needed to form a line.
            if (v.Length < 2 || w <= 0 || h <= 0) return;
            // Points are spread evenly across the width. With 5 values and a width of 100, x is 0,
            // 25, 50, 75 and 100.
            var points = new PointCollection(v.Select((x, i) =>
                new System.Windows.Point(i * w / (v.Length - 1), h * (1 - x))));
            // The fill polygon closes the line down to the bottom-right and bottom-left corners.
            var fill = new PointCollection(points) { new System.Windows.Point(w, h), new System.Windows.Point(0, h) };
            host.Children.Add(new Polygon { Points = fill, Fill = color, Opacity = 0.22 });
            host.Children.Add(new Polyline { Points = points, Stroke = color, StrokeThickness = 1.5 });
        };
        return host;
    }
}

public sealed class WeatherWidget : WidgetBase
{
    /// <summary>
    /// _data holds the last successful result and survives failed refreshes. _loads numbers each
    /// load so that late replies can be recognised.
    /// </summary>
    WeatherData? _data;
    string? _error;
    int _loads;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(30) };

    public WeatherWidget(WidgetModel m) : base(m)
    {
        // The returned task is discarded; Load catches the expected network and parse failures
        // itself.
        _timer.Tick += (_, _) => { _ = Load(); };
    }

    protected override bool RebuildOn(string key)
    {
        // A change of city or unit clears the old result, so "Loading…" shows until the new reply
        // arrives.
        if (key is "city" or "fahrenheit")
        {
            _data = null;
            _ = Load();
        }
        return true;
    }

    protected override void OnAttach()
    {
        _ = Load();
        _timer.Start();
    }

    protected override void OnDetach() => _timer.Stop();

    async Task Load()
    {
        // A hidden widget skips the refresh once it has data, but the first load always runs.
        if (!Model.IsVisibleOnScreen && _data is not null) return;
        var city = Model.Config.Str("city", "London");
        // The number is taken before the await and compared after it.
        var load = ++_loads;
        try
        {
            var data = await WeatherService.Get(AppState.Current.Net, city,
                Model.Config.Bool("fahrenheit", !System.Globalization.RegionInfo.CurrentRegion.IsMetric));
            // A late reply to an earlier load, for a city or unit since changed, is dropped.
            if (load != _loads) return;
            _data = data;
            _error = null;
        }
        catch (NetClient.NetException e) when (e.Failure == NetClient.Failure.Disabled)
        {
            // The message is set even when old data exists, but Rebuild shows the data instead of
            // the message in that case.
            _error = "Internet access is off in Privacy settings";
        }
        catch (Exception e) when (e is HttpRequestException or NetClient.NetException
            or InvalidDataException or JsonException or KeyNotFoundException or TaskCanceledException or FormatException)
        {
            // Other failures keep the previous data on screen, and the message appears only when
            // nothing has loaded yet. The city name is clipped to 40 characters.
            if (_data is null) _error = $"Couldn't load weather for {Validators.Clip(city, 40)}";
        }
        // A stale reply returns before this point and does not rebuild.
        Rebuild();
    }

    protected override void Rebuild()
    {
        if (_data is not { } d)
        {
            Content = Ui.Text(_error ?? "Loading…", 12, foreground: Secondary).Also(t => t.TextWrapping = TextWrapping.Wrap);
            return;
        }
        var panel = new StackPanel();

        var top = new DockPanel();
        var right = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        right.Children.Add(Ui.Text(WeatherCodes.Emoji(d.Code, d.IsDay), 26));
        right.Children.Add(Ui.Text(WeatherCodes.Describe(d.Code), 11, FontWeights.Medium));
        // Index 0 is today, so the high and low come from it and are skipped when no days exist.
        if (d.Days.Count > 0) right.Children.Add(Ui.Text($"H:{d.Days[0].Hi:0}°  L:{d.Days[0].Lo:0}°", 10, foreground: Secondary));
        DockPanel.SetDock(right, Dock.Right);
        top.Children.Add(right);
        var place = new StackPanel();
        place.Children.Add(Ui.Text(d.Place, 13, FontWeights.SemiBold));
        place.Children.Add(Ui.Text($"{d.Temp:0}°", 40, FontWeights.Medium));
        top.Children.Add(place);
        panel.Children.Add(top);

        // Forecast: tall windows only — below this it just gets in the way.
        if (ActualHeight > 140 || Model.Frame.H > 150)
        {
            var strip = new UniformGrid { Rows = 1, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var day in d.Days.Skip(1).Take(5))
            {
                var cell = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                cell.Children.Add(Ui.Text(day.Date.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture), 9, FontWeights.Bold, Secondary));
                cell.Children.Add(Ui.Text(WeatherCodes.Emoji(day.Code, true), 13));
                cell.Children.Add(Ui.Text($"{day.Hi:0}°", 10, FontWeights.SemiBold));
                strip.Children.Add(cell);
            }
            panel.Children.Add(strip);
        }
        Content = panel;
    }
}

/// <summary>Plain-text sticky note.</summary>
public sealed class NotesWidget(WidgetModel m) : WidgetBase(m)
{
    /// <summary>
    /// This is set on each Rebuild, and the TextChanged handler reads it.
    /// </summary>
    TextBox _box = null!;

    /// <summary>
    /// Text is not listed; rebuilding on it would replace the TextBox that is being typed into.
    /// </summary>
    protected override bool RebuildOn(string key) => key is "fontSize" or "title";

    protected override void Rebuild()
    {
        _box = new TextBox
        {
            Text = Model.Config.Str("text", ""),
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = Model.Config.Clamped("fontSize", 14, 8, 72),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 200_000
        };
        // The foreground is bound to the inherited text colour of the nearest Grid ancestor, so
        // the note text follows that colour.
        _box.SetBinding(Control.ForegroundProperty, new System.Windows.Data.Binding("(TextElement.Foreground)")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor,
                typeof(Grid), 1)
        });
        // Every edit writes the whole text back to the model under "text".
        _box.TextChanged += (_, _) => Model.Set("text", _box.Text);

        var root = new DockPanel();
        // The title is shown only when it is non-empty. The box, added last, fills the rest of the
        // panel.
        if (Model.Config.Str("title", "").Length > 0)
        {
            var title = Ui.Title(Model.Config.Str("title", ""), Theme);
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);
        }
        root.Children.Add(_box);
        Content = root;
    }
}
