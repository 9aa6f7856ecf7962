/*
 * Keeps a live listing of one folder and tells subscribers when it changes. For hands out one
 * instance per normalized path from a registry of weak references. Watch builds a
 * FileSystemWatcher whose events go through Poke to a 250 ms debounce timer on the UI dispatcher.
 * Reload lists the folder on the thread pool, then compares and publishes the result on the
 * caller's synchronization context. A 5-second retry timer rebuilds the watcher while the folder
 * is missing or cannot be watched.
 */
using System.IO;
using System.Windows;
using SyveTix.Core;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace SyveTix.Windows.Services;

/// <summary>One FileSystemWatcher per folder, shared by every view of it.
/// Events are coalesced, the listing runs off the UI thread, and Changed fires once per real change.</summary>
public sealed class FolderWatcher : IDisposable
{
    /// <summary>
    /// Weak references let a watcher that no view holds be collected; its entry is then treated as
    /// absent.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<FolderWatcher>> Registry =
        new(Paths.Comparer);

    private FileSystemWatcher? _fsw;
    private readonly Timer _debounce, _retry;
    private bool _disposed;

    public string Path { get; }
    public bool Loaded { get; private set; }
    public IReadOnlyList<FileEntry> Entries { get; private set; } = [];
    public event Action? Changed;

    public static FolderWatcher For(string path)
    {
        var key = Paths.Normalize(path);
        if (Registry.TryGetValue(key, out var wr) && wr.TryGetTarget(out var existing)) return existing;
        // Dead entries are pruned only when a new watcher has to be created.
        foreach (var dead in Registry.Where(kv => !kv.Value.TryGetTarget(out _)).Select(kv => kv.Key).ToList())
            Registry.Remove(dead);
        var fw = new FolderWatcher(key);
        Registry[key] = new WeakReference<FolderWatcher>(fw);
        return fw;
    }

    private FolderWatcher(string path)
    {
        Path = path;
        _debounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); Reload(); };
        _retry = new() { Interval = TimeSpan.FromSeconds(5) };
        _retry.Tick += (_, _) => Watch();
        // Runs last so both timers exist before Watch can start them.
        Watch();
    }

    private void Watch()
    {
        // Watch is re-entered by the retry timer and by the Error handler, so the previous watcher
        // is disposed first to avoid two watchers raising events.
        _fsw?.Dispose();
        _fsw = null;
        if (!Directory.Exists(Path))
        {
            _retry.Start();
            // Even with no folder, a listing runs so Loaded becomes true and views can show the
            // empty state.
            Reload();
            return;
        }
        _retry.Stop();
        try
        {
            _fsw = new FileSystemWatcher(Path) { IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024 };
            FileSystemEventHandler h = (_, _) => Poke();
            _fsw.Created += h; _fsw.Deleted += h; _fsw.Changed += h;
            _fsw.Renamed += (_, _) => Poke();
            // After an error such as a buffer overflow, the watcher is rebuilt on the UI thread,
            // and the rebuild relists the folder.
            _fsw.Error += (_, _) => Application.Current?.Dispatcher.InvokeAsync(Watch);
            _fsw.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            _retry.Start();   // a network share that is not mounted yet, or it vanished: keep what we have
        }
        Reload();
    }

    private void Poke()
    {
        // Stop then Start restarts the interval, so ten events 100 ms apart cause one Reload 250
        // ms after the last.
        Application.Current?.Dispatcher.InvokeAsync(() => { _debounce.Stop(); _debounce.Start(); });
    }

    public void Reload()
    {
        var path = Path;
        // The continuation is scheduled on the calling thread's synchronization context, so Reload
        // must be called from a thread that has one, such as the UI thread.
        Task.Run(() => FileOps.List(path)).ContinueWith(t =>
        {
            var e = t.Result;
            // The first listing always counts as a change; later ones only when the count or any
            // entry differs.
            bool changed = !Loaded || e.Count != Entries.Count || !e.SequenceEqual(Entries);
            Entries = e; Loaded = true;
            if (changed) Changed?.Invoke();
            // If the folder vanished under a live watcher, retry until Watch can rebuild it. A
            // listing that ends after Dispose starts nothing.
            if (!_disposed && !Directory.Exists(path) && !_retry.IsEnabled) _retry.Start();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public void Dispose()
    {
        // Set before anything else so a listing still in flight sees it and does not restart the
        // retry timer.
        _disposed = true;
        _fsw?.Dispose();
        _debounce.Stop();
        _retry.Stop();
    }
}
