using System.Windows;
using System.Windows.Threading;

namespace SyveTix.Windows.Desktop;

/// <summary>
/// One shared one-second clock on the UI thread for every time widget. Counted like
/// SystemMonitor: it runs only while someone holds it and the session isn't locked.
/// </summary>
public static class Ticker
{
    private static readonly DispatcherTimer Timer = new(DispatcherPriority.Normal, Application.Current.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
    private static int _refs;
    private static bool _paused;
    public static event Action<DateTime>? Tick;

    static Ticker() => Timer.Tick += (_, _) => Tick?.Invoke(DateTime.Now);

    public static void Retain() { if (++_refs == 1) Update(); }

    /// <summary>Reset at zero, so an unmatched release can't leave the count negative.</summary>
    public static void Release() { if (--_refs <= 0) { _refs = 0; Update(); } }

    /// <summary>Session events arrive off the UI thread, so the change is posted to it.</summary>
    public static void SetPaused(bool paused) => Timer.Dispatcher.InvokeAsync(() => { _paused = paused; Update(); });

    private static void Update() => Timer.IsEnabled = _refs > 0 && !_paused;
}
