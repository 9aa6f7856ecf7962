using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using SyveTix.Core;

using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Services;

namespace SyveTix.Windows.Widgets;

/// <summary>Battery percentage.</summary>
public sealed class BatteryWidget : WidgetBase
{
    public BatteryWidget(WidgetModel m) : base(m) { }
    /// <summary>
    /// Retain and Release are paired with attach and detach.
    /// </summary>
    protected override void OnAttach() { SystemMonitor.Shared.Updated += Changed; SystemMonitor.Shared.Retain(); }
    protected override void OnDetach() { SystemMonitor.Shared.Updated -= Changed; SystemMonitor.Shared.Release(); }
    void Changed() { if (Model.IsVisibleOnScreen) Rebuild(); }
    protected override void Rebuild()
    {
        var s = SystemMonitor.Shared.Current;
        // A null battery reading is shown as running on mains power.
        if (s.Battery is not { } percent)
        {
            Content = Ui.Text("🔌 On power", 13, null, Secondary).Also(t =>
            { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; });
            return;
        }
        // Minutes are split into hours and remainder, e.g. 135 → "2h 15m left". Zero or less means
        // no estimate.
        var detail = s.Charging ? "Charging"
            : s.BatteryMinutes > 0 ? $"{s.BatteryMinutes / 60}h {s.BatteryMinutes % 60}m left"
            : "Plugged in";
        Content = new Viewbox { Child = StatsWidget.Ring(percent, $"{percent * 100:0}%", detail,
            Ui.Brush(percent < 0.2 ? "#FF453A" : s.Charging ? "#30D158" : Theme.AccentHex), 80) };
    }
}

/// <summary>Coin prices from CoinGecko — Internet access, on demand.</summary>
public sealed class CryptoWidget : WidgetBase
{
    readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(5) };
    List<(string, double, double)> _prices = new();
    string _status = "Loading…";
    int _loads;

    public CryptoWidget(WidgetModel m) : base(m) =>
        _timer.Tick += (_, _) => _ = Load();
    /// <summary>
    /// A coin or currency change starts a fresh fetch, and the widget also rebuilds at once with
    /// the current prices.
    /// </summary>
    protected override bool RebuildOn(string key) { if (key is "coins" or "currency") _ = Load(); return true; }

    protected override void OnAttach() { _ = Load(); _timer.Start(); }
    protected override void OnDetach() => _timer.Stop();

    async Task Load()
    {
        // Hidden widgets skip refreshes, but only once they have prices. The very first load
        // always runs.
        if (!Model.IsVisibleOnScreen && _prices.Count > 0) return;
        var ids = Validators.CryptoIds(Model.Config.Str("coins", "bitcoin, ethereum, solana"));
        var cur = Validators.Currency(Model.Config.Str("currency", "usd"));
        if (ids.Count == 0) { _status = "Add coin names in Configure…"; Rebuild(); return; }
        var load = ++_loads;
        try
        {
            var body = await AppState.Current.Net.GetAsync(new Uri(
                $"https://api.coingecko.com/api/v3/simple/price?ids={string.Join(',', ids)}&vs_currencies={cur}&include_24hr_change=true"));
            // A late reply to an earlier load, for coins or a currency since changed, is dropped.
            if (load != _loads) return;
            // Coins keep the user's order; ones the service doesn't know are
            // left out, and only an empty result is reported.
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            _prices = ids.Where(id => doc.RootElement.TryGetProperty(id, out _)).Select(id =>
            {
                var d = doc.RootElement.GetProperty(id);
                return (id,
                    d.TryGetProperty(cur, out var p) ? p.GetDouble() : 0,
                    d.TryGetProperty(cur + "_24h_change", out var h) ? h.GetDouble() : 0);
            }).ToList();
            // An empty status means prices are shown. Rebuild displays the status only when there
            // are no prices.
            _status = _prices.Count == 0 ? "No prices for those coins" : "";
        }
        catch (NetClient.NetException e) when (e.Failure == NetClient.Failure.Disabled) { _status = "Internet access is off in Privacy settings"; }
        catch (Exception e) when (e is HttpRequestException or NetClient.NetException or System.Text.Json.JsonException
                                  or InvalidOperationException or TaskCanceledException or KeyNotFoundException)
        {
            // A failed refresh keeps the last prices on screen and reports an error only when
            // there is nothing to show.
            if (_prices.Count == 0) _status = "Couldn't load prices";
        }
        Rebuild();
    }

    protected override void Rebuild()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Title(Model.Config.Str("title", "Crypto"), Theme));
        if (_prices.Count == 0) panel.Children.Add(Ui.Text(_status, 11, null, Secondary));

        var currency = Validators.Currency(Model.Config.Str("currency", "usd")).ToUpperInvariant();
        foreach (var (coin, price, change) in _prices)
        {
            var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var delta = Ui.Text($"{change:+0.0;-0.0}%", 10, System.Windows.FontWeights.Bold,
                Ui.Brush(change >= 0 ? "#30D158" : "#FF453A"));
            delta.Width = 50;
            delta.TextAlignment = System.Windows.TextAlignment.Right;
            DockPanel.SetDock(delta, System.Windows.Controls.Dock.Right);
            line.Children.Add(delta);
            // Prices under 10 get four decimals, so 0.1234 stays readable while 1,234.56 shows
            // two.
            var value = Ui.Text(price.ToString(price < 10 ? "N4" : "N2", System.Globalization.CultureInfo.CurrentCulture) + " " + currency,
                12, System.Windows.FontWeights.Medium);
            DockPanel.SetDock(value, System.Windows.Controls.Dock.Right);
            line.Children.Add(value);
            line.Children.Add(Ui.Text(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(coin), 12, System.Windows.FontWeights.SemiBold));
            panel.Children.Add(line);
        }
        Content = panel;
    }
}

/// <summary>Slideshow of the images in a folder.</summary>
public sealed class PhotoWidget : WidgetBase
{
    readonly System.Windows.Threading.DispatcherTimer _timer =
        new System.Windows.Threading.DispatcherTimer();
    readonly Random _rng = new();
    int _index = -1;

    public PhotoWidget(WidgetModel m) : base(m) { _timer.Tick += (_, _) => { if (Model.IsVisibleOnScreen) Next(); }; }
    /// <summary>
    /// The interval is clamped to between 5 seconds and one day.
    /// </summary>
    TimeSpan Interval => TimeSpan.FromSeconds(Model.Config.Clamped("interval", 60, 5, 86400));
    protected override void OnAttach() { _timer.Interval = Interval; _timer.Start(); }
    // A new "Change every" from the Studio applies at once, not only after a restart.
    protected override bool RebuildOn(string key) { if (key == "interval") _timer.Interval = Interval; return true; }
    protected override void OnDetach() => _timer.Stop();
    protected override void Rebuild() => Next();

    async void Next()
    {
        var folder = Paths.Normalize(Model.Config.Str("folder", "~/Pictures"));
        var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic" };
        // The folder is listed again on every step, so added or removed photos show up without
        // reconfiguring. The list is capped at 5000 files. A folder that can't be listed, or
        // vanishes mid-listing, counts as empty instead of escaping this async void.
        var files = await Task.Run(() =>
        {
            try
            {
                return Directory.Exists(folder)
                    ? Directory.EnumerateFiles(folder).Where(f => exts.Contains(System.IO.Path.GetExtension(f))).Take(5000).ToList()
                    : new List<string>();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new List<string>(); }
        });
        if (files.Count == 0) { Content = Ui.Text("Choose a photo folder in Configure…", 12, null, Secondary).Also(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }); return; }
        // Shuffle can show the same photo twice in a row. Sequential mode wraps with modulo, which
        // also copes with a folder that has shrunk.
        _index = Model.Config.Bool("shuffle", true) ? _rng.Next(files.Count) : (_index + 1) % files.Count;
        var file = files[_index];

        // Decoded at roughly widget resolution — never the full multi-megabyte
        // original for a 100px widget.
        var px = (int)(Math.Max(Model.Frame.W, Model.Frame.H) * 2);
        var bitmap = await Task.Run(() =>
        {
            try
            {
                var b = new System.Windows.Media.Imaging.BitmapImage();
                b.BeginInit();
                b.UriSource = new Uri(file);
                b.DecodePixelWidth = px;
                // OnLoad reads the whole file during EndInit so the file is not held open.
                // Freezing lets the bitmap leave the worker thread.
                b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                b.EndInit();
                b.Freeze();
                return (System.Windows.Media.Imaging.BitmapSource?)b;
            }
            // IOException also covers DirectoryNotFoundException and
            // FileNotFoundException (a vanished or renamed photo is routine);
            // COMException covers an unsupported/undecodable image; the rest
            // are a file that can't be opened at all.
            catch (Exception e) when (e is IOException or NotSupportedException
                or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            { return null; }
        });
        // When a photo can't be decoded, the previous image stays on screen.
        if (bitmap == null) return;
        Content = new System.Windows.Controls.Image
        {
            Source = bitmap,
            Stretch = Model.Config.Bool("fit") ? Stretch.Uniform : Stretch.UniformToFill
        };
    }
}

/// <summary>A basic calculator.</summary>
public sealed class CalculatorWidget : WidgetBase
{
    readonly CalculatorEngine _calc = new();
    public CalculatorWidget(WidgetModel m) : base(m) { }

    static readonly string[][] Rows = new[] { new[] { "C", "±", "%", "÷" }, new[] { "7", "8", "9", "×" },
        new[] { "4", "5", "6", "−" }, new[] { "1", "2", "3", "+" }, new[] { "0", ".", "⌫", "=" } };

    protected override void Rebuild()
    {
        var panel = new DockPanel();
        // DownOnly shrinks long numbers to fit but never enlarges short ones.
        var display = new Viewbox { Child = Ui.Text(_calc.Display, 30, System.Windows.FontWeights.Light),
            StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(display, Dock.Top);
        panel.Children.Add(display);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 5, Columns = 4 };
        foreach (var row in Rows)
            for (var c = 0; c < row.Length; c++)
            {
                var key = row[c];
                // Each button's closure captures its own key, because key is declared inside the
                // loop. Every press rebuilds the whole face to show the new display.
                var button = Ui.FlatButton(key, () => { _calc.Press(key); Rebuild(); }, 15);
                button.Margin = new Thickness(2);
                if (key is "÷" or "×" or "−" or "+" or "=")
                { button.Background = Accent; button.Foreground = System.Windows.Media.Brushes.White; }
                grid.Children.Add(button);
            }
        panel.Children.Add(grid);
        Content = panel;
    }
}

/// <summary>Ambient sounds — pink, brown or white noise, synthesised as WAV
/// and looped.</summary>
public sealed class NoiseWidget : WidgetBase
{
    public NoiseWidget(WidgetModel m) : base(m) { }
    protected override void Rebuild()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Title("Ambient Sound", Theme));
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(Ui.FlatButton(_playing ? "⏸" : "▶", Toggle, 18));
        foreach (var (kind, label) in new[] { ("pink", "Rain"), ("brown", "Waves"), ("white", "Static") })
        {
            // Picking a sound saves it, and if something is playing, restarts playback with the
            // new kind straight away.
            var b = Ui.FlatButton(label, () => { Model.Set("noise", kind); if (_playing) { Stop(); Start(kind); } Rebuild(); }, 11);
            if (Model.Config.Str("noise", "pink") == kind) b.Background = Accent;
            b.Margin = new Thickness(4, 0, 0, 0);
            row.Children.Add(b);
        }
        panel.Children.Add(row);
        Content = panel;
    }
    void Toggle() { if (_playing) Stop(); else Start(Model.Config.Str("noise", "pink")); Rebuild(); }

    // Shared across noise widgets, so only one sound plays at a time.
    static System.Media.SoundPlayer? _player;
    static bool _playing;
    // The sound stops when the last noise widget goes, so it never plays with no control left.
    static int _attached;
    protected override void OnAttach() => _attached++;
    protected override void OnDetach() { if (--_attached == 0) Stop(); }

    static void Start(string kind)
    {
        var path = System.IO.Path.Join(AppState.Current.Store.Folder, "noise-" + kind + ".wav");
        // The WAV is synthesised only when its file is missing. After that, the cached file in the
        // store folder is reused.
        if (!System.IO.File.Exists(path)) System.IO.File.WriteAllBytes(path, NoiseWav(kind, 20));
        _player = new System.Media.SoundPlayer(path);
        _player.PlayLooping();
        _playing = true;
    }
    static void Stop()
    {
        _player?.Stop(); _player?.Dispose(); _player = null; _playing = false;
    }

    /// <summary>The given number of seconds of noise as 16-bit mono WAV, with a
    /// fade at the loop point so the seam isn't a click.</summary>
    static byte[] NoiseWav(string kind, int seconds)
    {
        var rate = 22050; var n = rate * seconds;
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            // The RIFF size counts everything after this field: 36 header bytes plus the data. For
            // 20 s that is n = 441000 samples, 882000 data bytes and a RIFF size of 882036.
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            // Format chunk for 16-bit mono PCM at 22050 Hz: byte rate 44100 is 22050 samples × 2
            // bytes, and block align 2 is one 2-byte sample.
            w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
            w.Write((short)2); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            // A fixed seed gives the same samples for a kind on every run.
            var rng = new Random(1);
            // Pink via a 3-pole filter; brown by integration.
            double b0 = 0, b1 = 0, b2 = 0, brown = 0;
            for (var i = 0; i < n; i++)
            {
                double white = rng.NextDouble() * 2 - 1, s;
                switch (kind)
                {
                    case "white": s = white * 0.25; break;
                    // A leaky integrator: dividing by 1.02 pulls the sum back toward zero so it
                    // can't drift off, and ×3 restores loudness lost to the smoothing.
                    case "brown": brown = (brown + 0.02 * white) / 1.02; s = brown * 3.0; break;
                    default: // pink
                        // Each b term is a one-pole low-pass of the same white input. Their
                        // weighted sum plus some direct white gives the pink slope.
                        b0 = 0.99765 * b0 + white * 0.0990460;
                        b1 = 0.96300 * b1 + white * 0.2965164;
                        b2 = 0.57000 * b2 + white * 1.0526913;
                        s = (b0 + b1 + b2 + white * 0.1848) * 0.1; break;
                }
                // 1102.5 samples is 50 ms at 22050 Hz. The gain ramps linearly from 0 over the
                // first 50 ms and back to 0 over the last, so both ends of the loop meet at
                // silence.
                var fade = Math.Min(1, Math.Min(i, n - i) / 1102.5);
                // Clamping keeps filter peaks from wrapping when cast to short. The 32000 scale
                // stays under 32767.
                w.Write((short)(Math.Clamp(s * fade, -1, 1) * 32000));
            }
        }
        return ms.ToArray();
    }
}

/// <summary>Placeholder for widgets that need a macOS service. Says what it is
/// rather than showing an empty face.</summary>
public sealed class MacOnlyWidget : WidgetBase
{
    public MacOnlyWidget(WidgetModel m) : base(m) { }
    protected override void Rebuild()
    {
        var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(Ui.Title(WidgetKinds.Title(Model.Kind), Theme));
        p.Children.Add(Ui.Text("This widget uses a macOS service and is available on Mac.", 12, null, Secondary)
            .Also(t => t.TextWrapping = TextWrapping.Wrap));
        Content = p;
    }
}

// ===== OS integration helpers =================================================

/// <summary>
/// File icons as WPF images — what the Explorer window shows. Extracted once
/// per path and size class and cached.
/// </summary>
public static class Icons
{
    static readonly Dictionary<string, System.Windows.Media.ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The shell's associated icon for a file, or null when there's
    /// nothing to extract.</summary>
    public static System.Windows.Media.ImageSource? For(string path, int size)
    {
        // Sizes up to 32 share one key and larger sizes share another, so 16 and 32 hit the same
        // entry.
        var key = path + "|" + (size > 32 ? 1 : 0);
        if (Cache.TryGetValue(key, out var hit)) return hit;
        try
        {
            // Only an existing file has an associated icon to extract;
            // anything else yields null.
            using var icon = System.IO.File.Exists(path) ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null;
            // Null results are never cached, so a missing file is checked again on the next
            // request.
            if (icon == null) return null;
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only, so it can be shared from the cache across every
            // caller.
            source.Freeze();
            // The cache is emptied wholesale rather than trimmed once it passes 800 entries.
            if (Cache.Count > 800) Cache.Clear();
            Cache[key] = source;
            return source;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException
                                  or System.ComponentModel.Win32Exception)
        {
            // IOException also covers DirectoryNotFoundException/FileNotFoundException —
            // an icon request racing a deletion, a permission block, an
            // unsupported path format: all just mean no icon.
            return null;
        }
    }
}
