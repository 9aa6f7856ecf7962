/*
 * Keeps one folder watcher per distinct source path of the enabled rules. When a watcher reports a
 * change, the planner is handed that folder's entries, the matching rules and a set of paths to
 * skip; the resulting jobs are moved and each success goes into a newest-first log. Files still
 * being written are deferred, and one shared timer later re-lists every watched folder. Reload has
 * to run after rules change so the watchers match the enabled sources, while RunNow lists and
 * moves everything at once without waiting for files to settle.
 */
using System.Windows.Threading;
using SyveTix.Core;
using SyveTix.Windows.App;

namespace SyveTix.Windows.Services;

/// <summary>
/// Watches the sources that enabled rules point at and moves files as they land.
/// </summary>
public sealed class OrganizerService
{
    /// <summary>
    /// Points at whichever instance was constructed last, and is null before any exists.
    /// </summary>
    public static OrganizerService? Instance { get; private set; }
    public event Action? LogChanged;
    public List<Move> Log { get; } = [];     // newest first; ephemeral

    private readonly AppState _state;
    private readonly Dictionary<string, FolderWatcher> _watchers = new(Paths.Comparer);
    /// <summary>
    /// A path seen for the first time has no stored size, so it reads as -1 and fails the size
    /// test; a file normally needs at least two checks before it moves.
    /// </summary>
    private readonly Dictionary<string, long> _lastSize = new(Paths.Comparer);  // settle test
    // Files that Undo put back; the rules leave them there, or the watcher would move them again.
    private readonly HashSet<string> _undone = new(Paths.Comparer);

    // Files still being written stay put; come back once they're stable.
    private readonly DispatcherTimer _recheck = new() { Interval = TimeSpan.FromSeconds(4) };

    public OrganizerService(AppState state) { _state = state; Instance = this;
        // Stopping first makes each deferral produce a single recheck, which re-lists all folders
        // instead of relying on the watchers' cached entries.
        _recheck.Tick += (_, _) => { _recheck.Stop(); ApplyAll(false); }; }

    public void Start() => Reload();

    public void Reload()
    {
        var sources = _state.Settings.Rules.Where(r => r.Enabled)
            .Select(r => Paths.Normalize(r.SourcePath)).ToHashSet(Paths.Comparer);

        // The dead keys are copied with ToList because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (var dead in _watchers.Keys.Where(k => !sources.Contains(k)).ToList())
            _watchers.Remove(dead);

        foreach (var src in sources.Where(s => !_watchers.ContainsKey(s)))
        {
            var w = FolderWatcher.For(src);
            // The handler captures this watcher and reads its Entries at the moment the change
            // fires.
            w.Changed += () => Apply(src, w.Entries, force: false);
            _watchers[src] = w;
        }
    }

    /// <summary>Stable = unchanged size since the last check, and nobody holding it open.</summary>
    private bool Settled(FileEntry e, bool force)
    {
        if (force) return true;
        long was = _lastSize.TryGetValue(e.Path, out var s) ? s : -1;
        _lastSize[e.Path] = e.Size;

        // Example: a file last modified two seconds ago is deferred even if its size has not
        // changed.
        if (DateTime.UtcNow - e.Modified < TimeSpan.FromSeconds(3)) return false;
        if (was != e.Size) return false;

        // The exclusive open throws IOException while another process holds the file.
        // UnauthorizedAccessException, which File.Open also throws for a directory path, counts as
        // settled because waiting would not change it.
        try { using var _ = File.Open(e.Path, FileMode.Open, FileAccess.Read, FileShare.None); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return true; }
    }

    private IReadOnlySet<string> RecentlyMoved => Log
        .Where(m => DateTime.UtcNow - m.At < TimeSpan.FromMinutes(2))
        .Select(m => Paths.Normalize(m.To)).ToHashSet(Paths.Comparer);

    /// <summary>Moves whatever qualifies. force bypasses settling (for the manual Run).</summary>
    private int Apply(string source, IEnumerable<FileEntry> entries, bool force)
    {
        var rules = _state.Settings.Rules
            .Where(r => r.Enabled && Paths.Same(r.SourcePath, source)).ToList();
        if (rules.Count == 0) return 0;

        var deferred = false;
        // If Settled is true the predicate returns true. Otherwise `deferred |= true` sets the
        // flag and yields true, and negating it yields false, so every unsettled entry is refused
        // and the flag records that one was held back.
        var jobs = OrganizerPlanner.Plan(entries, rules, e => Settled(e, force) || !(deferred |= true),
            RecentlyMoved.Concat(_undone).ToHashSet(Paths.Comparer));

        int moved = 0;
        foreach (var j in jobs)
        {
            try
            {
                var dest = FileOps.MoveOrCopy(j.Entry.Path, j.Destination);
                Log.Insert(0, new Move(j.Entry.Path, dest, DateTime.UtcNow, j.Rule.Name));
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Vanished or locked between the listing and the move -- skip it.
            }
        }

        // Only the 200 newest moves are kept, so Undo and RecentlyMoved see at most that many.
        if (Log.Count > 200) Log.RemoveRange(200, Log.Count - 200);
        if (moved > 0) LogChanged?.Invoke();
        // Restarting the timer resets its four-second interval, so repeated deferrals push the
        // recheck back to four seconds after the latest one.
        if (deferred && !force) { _recheck.Stop(); _recheck.Start(); }
        return moved;
    }

    private void ApplyAll(bool force)
    {
        foreach (var (source, w) in _watchers)
            Apply(source, FileOps.List(source), force);
    }

    /// <summary>Run-by-button: everyone enabled, right now, including files still settling.</summary>
    public async Task<int> RunNow()
    {
        var sources = _state.Settings.Rules.Where(r => r.Enabled)
            .Select(r => Paths.Normalize(r.SourcePath)).Distinct(Paths.Comparer).ToList();

        int total = 0;
        // Folder listing runs on the thread pool; the moves and log updates run after the await on
        // the caller's context.
        var lists = await Task.Run(() => sources.Select(s => (s, FileOps.List(s))).ToList());
        foreach (var (s, entries) in lists) total += Apply(s, entries, force: true);
        return total;
    }

    public void Undo(Move m)
    {
        try
        {
            // Put it back where it was -- next to whatever took that name meanwhile.
            var back = FileOps.UniquePath(m.From);
            // A log entry can be a whole folder, so both directories and files are handled.
            if (Directory.Exists(m.To)) Directory.Move(m.To, back); else File.Move(m.To, back);
            _undone.Add(Paths.Normalize(back));
            Log.Remove(m);
            LogChanged?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public sealed record Move(string From, string To, DateTime At, string Rule);

    /// <summary>
    /// Every template starts disabled, so adding one moves nothing until it is enabled and Reload
    /// runs.
    /// </summary>
    public static readonly IReadOnlyList<OrganizerRule> Templates =
    [
        new() { Name = "Screenshots off the Desktop", Enabled = false,
                SourcePath = "~/Desktop", Match = new(new[] { FileKind.Screenshots }, "", ""),
                DestinationPath = "~/Pictures/Screenshots" },
        new() { Name = "Installers out of Downloads", Enabled = false,
                SourcePath = "~/Downloads", Match = new(new[] { FileKind.Installers }, "", ""),
                DestinationPath = "~/Downloads/Installers" },
        new() { Name = "Downloaded images", Enabled = false,
                SourcePath = "~/Downloads", Match = new(new[] { FileKind.Images }, "", ""),
                DestinationPath = "~/Pictures/Downloads" },
        new() { Name = "Downloaded documents", Enabled = false,
                SourcePath = "~/Downloads",
                Match = new(new[] { FileKind.Documents, FileKind.Spreadsheets, FileKind.Presentations, FileKind.Pdfs }, "", ""),
                DestinationPath = "~/Documents/Downloads" },
        new() { Name = "Archives", Enabled = false,
                SourcePath = "~/Downloads", Match = new(new[] { FileKind.Archives }, "", ""),
                DestinationPath = "~/Downloads/Archives" },
    ];
}
