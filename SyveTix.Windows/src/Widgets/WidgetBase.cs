using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Zones;

namespace SyveTix.Windows.Widgets;

/// <summary>
/// Every widget's view. It follows its window: OnAttach when loaded into it and OnDetach when
/// unloaded, so widgets pair their Retain/Release and timers with those. Rebuild redraws the face.
/// </summary>
public abstract class WidgetBase : UserControl
{
    protected WidgetModel Model { get; }
    private bool _attached;

    protected Theme Theme => AppState.Current.Settings.Theme;
    protected Brush Accent => Ui.Accent(Theme);
    protected Brush Secondary => Ui.Secondary(Theme);

    protected WidgetBase(WidgetModel model)
    {
        Model = model;
        Loaded += (_, _) =>
        {
            // Loaded can repeat without an Unloaded between, so subscriptions are taken once.
            if (_attached) return;
            _attached = true;
            Model.ConfigChanged += OnConfigChanged;
            AppState.Current.PropertyChanged += OnStateChanged;
            OnAttach();
            Rebuild();
        };
        Unloaded += (_, _) =>
        {
            if (!_attached) return;
            _attached = false;
            Model.ConfigChanged -= OnConfigChanged;
            AppState.Current.PropertyChanged -= OnStateChanged;
            OnDetach();
        };
    }

    private void OnConfigChanged(string key) { if (RebuildOn(key)) Rebuild(); }

    // The same names WidgetWindow re-themes on: a new theme, or settings replaced by an import.
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    { if (e.PropertyName is "Theme" or nameof(AppState.Settings)) Rebuild(); }

    protected virtual void OnAttach() { }
    protected virtual void OnDetach() { }

    /// <summary>Whether a change to this config key redraws the face.</summary>
    protected virtual bool RebuildOn(string key) => true;

    protected abstract void Rebuild();
}

/// <summary>The view for each kind of widget.</summary>
public static class WidgetFactory
{
    public static FrameworkElement Create(WidgetModel model) => model.Kind switch
    {
        WidgetKind.Clock => new ClockWidget(model),
        WidgetKind.Calendar => new CalendarWidget(model),
        WidgetKind.NowPlaying => new NowPlayingWidget(model),
        WidgetKind.Todo => new TodoWidget(model),
        WidgetKind.Launcher => new LauncherWidget(model),
        WidgetKind.Links => new LinksWidget(model),
        WidgetKind.Web => new WebWidget(model),
        WidgetKind.Zone => new ZoneView(model),
        WidgetKind.SystemStats => new StatsWidget(model),
        WidgetKind.Weather => new WeatherWidget(model),
        WidgetKind.Notes => new NotesWidget(model),
        WidgetKind.Script => new ScriptWidget(model),
        WidgetKind.Timer => new TimerWidget(model),
        WidgetKind.Photo => new PhotoWidget(model),
        WidgetKind.Label => new LabelWidget(model),
        WidgetKind.Calculator => new CalculatorWidget(model),
        WidgetKind.Stopwatch => new StopwatchWidget(model),
        WidgetKind.Countdown => new CountdownWidget(model),
        WidgetKind.Progress => new ProgressWidget(model),
        WidgetKind.Quote => new QuoteWidget(model),
        WidgetKind.Battery => new BatteryWidget(model),
        WidgetKind.Crypto => new CryptoWidget(model),
        WidgetKind.Noise => new NoiseWidget(model),
        WidgetKind.Network => new NetworkWidget(model),
        WidgetKind.Gpu => new GpuWidget(model),
        // What is left is Agenda, Shortcuts and Reminders, the kinds that need a macOS service.
        _ => new MacOnlyWidget(model),
    };
}
