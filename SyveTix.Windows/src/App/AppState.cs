/*
 * Holds the live application state: settings loaded from the LayoutStore, the active profile's
 * widgets as observable models, and a network client gated on those settings. Widget operations
 * such as add, remove, duplicate and arrange change the Widgets collection and then call
 * ScheduleSave, which restarts a 600 ms dispatcher timer so that a burst of edits leads to one
 * SaveNow. SaveNow copies widget snapshots back into the active profile before writing Settings.
 * Zone changes raise ZonesDidChange, profile loads raise WidgetsReplaced and layer changes raise
 * LayersChanged, so listeners can react to each separately.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using SyveTix.Core;
using Rect = SyveTix.Core.Rect;

namespace SyveTix.Windows.App;

/// <summary>Everything widgets and the studio bind to. INotifyPropertyChanged is the publish.</summary>
public sealed class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed instance.
    /// </summary>
    public static AppState? Current { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? ZonesDidChange;
    public event Action? WidgetsReplaced;

    public LayoutStore Store { get; }
    public AppSettings Settings { get; private set; }
    public NetClient Net { get; }
    public ObservableCollection<WidgetModel> Widgets { get; } = new();
    readonly DispatcherTimer _saveTimer;
    bool _editing, _allHidden;

    public AppState(LayoutStore store)
    {
        Current = this;
        Store = store;
        // Resolved per request, so toggling Network off in the studio takes effect immediately.
        Net = new NetClient(() => Settings?.AllowNetwork == true);
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // Stopping inside Tick makes the timer one-shot, so each restart yields at most one save.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveNow(); };
        // Settings must be assigned before LoadActiveProfile, because ActiveProfile reads it.
        Settings = Store.Load(StarterLayout);
        LoadActiveProfile();
        Store.Backup();
    }

    /// <summary>
    /// Falls back to the first profile when ActiveProfileId matches none, so a stale id still
    /// resolves.
    /// </summary>
    public Profile ActiveProfile =>
        Settings.Profiles.FirstOrDefault(p => p.Id == Settings.ActiveProfileId) ?? Settings.Profiles[0];

    void LoadActiveProfile()
    {
        Widgets.Clear();
        foreach (var w in ActiveProfile.Widgets) Widgets.Add(new WidgetModel(w));
        // Writes the resolved id back, so a stale id is replaced by the fallback profile's id.
        Settings.ActiveProfileId = ActiveProfile.Id;
        WidgetsReplaced?.Invoke();
    }

    /// <summary>
    /// Both setters raise PropertyChanged even when the value is unchanged.
    /// </summary>
    public bool IsEditing { get => _editing; set { _editing = value; Raise(); } }
    public bool AllHidden { get => _allHidden; set { _allHidden = value; Raise(); } }

    public void ScheduleSave()
    {
        // Restarting resets the countdown, so the save runs 600 ms after the last call rather than
        // the first.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void SaveNow()
    {
        // Replaces the profile's stored list with fresh snapshots, so the write reflects the
        // current live widgets.
        ActiveProfile.Widgets = Widgets.Select(w => w.Snapshot()).ToList();
        // A genuine write failure shouldn't take the whole app down with an unhandled
        // dispatcher exception. Widgets keep their live state, and a failed write schedules the
        // next debounce to retry.
        try { Store.Save(Settings); }
        catch (IOException) { ScheduleSave(); }            // disk full, file locked mid-write, cloud-drive oddity
        catch (UnauthorizedAccessException) { ScheduleSave(); }
    }

    /// <summary>
    /// With CallerMemberName, a property setter that calls SettingsChanged() raises the
    /// notification under its own name.
    /// </summary>
    public void SettingsChanged([CallerMemberName] string? name = null)
    {
        ScheduleSave();
        Raise(name);
    }

    public void ZonesChanged() => ZonesDidChange?.Invoke();

    // MARK: Operations

    public WidgetModel Add(Preset p, Point? at = null)
    {
        var area = SystemParameters.WorkArea;
        // Without a point, the preset is centred in the work area: for a 1920x1040 area at 0,0 and
        // a 300x200 preset, x = 810 and y = 420.
        double x = at?.X ?? area.Left + (area.Width - p.Size.Width) / 2;
        double y = at?.Y ?? area.Top + (area.Height - p.Size.Height) / 2;
        // Only when no point was given, this steps 24 px diagonally while another widget sits
        // within 4 px, so repeated adds don't stack exactly.
        while (at == null && Widgets.Any(w => Math.Abs(w.Frame.X - x) < 4 && Math.Abs(w.Frame.Y - y) < 4))
        {
            x += 24;
            y += 24;
        }

        // Copying the entries keeps the edits below out of the preset's own dictionary.
        var config = new Dictionary<string, ConfigValue>(p.Config);
        if (p.Id == "zone.folder")
        {
            var dir = FileOps.UniquePath(Path.Join(Paths.Desktop, config.Str("title", "Zone")));
            Directory.CreateDirectory(dir);
            config["source"] = ConfigValue.Of(dir);
            // Source and title both come from the created directory, so the title matches the
            // folder's final name even if UniquePath changed it.
            config["title"] = ConfigValue.Of(Path.GetFileName(dir));
        }

        // These defaults apply only when the preset didn't supply the key.
        if (p.Kind == WidgetKind.Zone && !config.ContainsKey("source"))
            config["source"] = ConfigValue.Of(Paths.Desktop);
        if (p.Kind == WidgetKind.Launcher && !config.ContainsKey("apps"))
            config["apps"] = ConfigValue.Of(DefaultApps());

        var widget = new WidgetItem
        {
            Kind = p.Kind,
            Frame = new Rect(Snapper.Grid(x, Settings.GridSize), Snapper.Grid(y, Settings.GridSize), p.Size.Width, p.Size.Height),
            Config = config,
        };
        var model = new WidgetModel(widget);
        Widgets.Add(model);
        if (model.Kind == WidgetKind.Zone) ZonesChanged();
        ScheduleSave();
        return model;
    }

    public void Remove(WidgetModel m)
    {
        Widgets.Remove(m);
        if (m.Kind == WidgetKind.Zone) ZonesChanged();
        ScheduleSave();
    }

    public event Action? LayersChanged;

    public void BringToFront(WidgetModel m)
    {
        // Places the widget one above the highest layer, counting itself: layers 0, 2 and 5 give
        // 6. DefaultIfEmpty keeps Max from failing on an empty list.
        m.Set("layer", Widgets.Select(w => w.Config.Num("layer", 0)).DefaultIfEmpty(0).Max() + 1);
        LayersChanged?.Invoke();
    }

    public void SendToBack(WidgetModel m)
    {
        // Mirror of BringToFront: one below the lowest layer, so layers 0, 2 and 5 give -1.
        m.Set("layer", Widgets.Select(w => w.Config.Num("layer", 0)).DefaultIfEmpty(0).Min() - 1);
        LayersChanged?.Invoke();
    }

    public void Duplicate(WidgetModel m)
    {
        var copy = m.Snapshot();
        copy.Id = Guid.NewGuid();
        // The frame is changed through a local and assigned back, with the same 24 px diagonal
        // offset that Add uses.
        var frame = copy.Frame;
        frame.X = copy.Frame.X + 24;
        frame.Y = copy.Frame.Y + 24;
        copy.Frame = frame;
        // Without the original's saved frames, the next start or display change keeps the copy
        // where it is instead of putting it back onto the original.
        copy.DisplayFrames.Clear();
        if (copy.Kind == WidgetKind.Zone)
            copy.Config["pinned"] = ConfigValue.Of(Array.Empty<string>());
        Widgets.Add(new WidgetModel(copy));
        // As in Add, the other zones learn of the new one at once.
        if (copy.Kind == WidgetKind.Zone) ZonesChanged();
        ScheduleSave();
    }

    public void SwitchProfile(Guid id)
    {
        // Ignores the current profile and unknown ids; otherwise the outgoing profile's widgets
        // are saved before the switch.
        if (id == Settings.ActiveProfileId || Settings.Profiles.All(p => p.Id != id)) return;
        SaveNow();
        Settings.ActiveProfileId = id;
        LoadActiveProfile();
        ZonesChanged();
        ScheduleSave();
    }

    public void AddProfile(string name, bool copy)
    {
        // Saves first so the current profile is up to date; when copying, each cloned widget gets
        // a new Id so the copies don't share ids with the originals.
        SaveNow();
        var profile = new Profile
        {
            Name = name,
            Symbol = "sparkles",
            Widgets = copy
                ? Widgets.Select(w =>
                {
                    var item = w.Snapshot();
                    item.Id = Guid.NewGuid();
                    return item;
                }).ToList()
                : new List<WidgetItem>(),
        };
        Settings.Profiles.Add(profile);
        // SwitchProfile saves again and loads the new, possibly empty, widget list.
        SwitchProfile(profile.Id);
    }

    public void Import(string path)
    {
        // Replaces Settings wholesale; because the property has no notifying setter, Settings is
        // raised by hand below.
        Settings = Store.Import(path);
        LoadActiveProfile();
        ZonesChanged();
        Raise(nameof(Settings));
    }

    public IReadOnlyList<ZoneSpec> ZoneSpecs() =>
        Widgets.Where(w => w.Kind == WidgetKind.Zone)
               .Select(w => ZoneSpec.From(w.Snapshot(), Paths.Desktop))
               .ToList();

    /// <summary>
    /// Zones that aren't in reference mode and whose source is the desktop; a zone without a source
    /// counts as the desktop. It is re-evaluated on each enumeration.
    /// </summary>
    public IEnumerable<WidgetModel> DesktopZones =>
        Widgets.Where(w => w.Kind == WidgetKind.Zone
                           && !ZoneResolver.IsReference(w.Config.Str("mode", "rules"))
                           && Paths.Same(w.Config.Str("source", Paths.Desktop), Paths.Desktop));

    public void EnsureCatchAll()
    {
        // Runs only when zones replace icons and at least one desktop zone exists, and does
        // nothing if one already catches unsorted or everything.
        if (!Settings.ZonesReplaceIcons || !DesktopZones.Any()) return;
        if (DesktopZones.Any(z => z.Config.Str("mode", "rules") is "unsorted" or "everything")) return;
        var area = SystemParameters.WorkArea;
        // Passing a point skips Add's centring and nudging; the zone goes 30 px from the left and
        // 250 px above the bottom of the work area.
        Add(Presets.All.First(p => p.Id == "zone.unsorted"), new Point(area.Left + 30, area.Bottom - 250));
    }

    public void ArrangeZones()
    {
        var area = SystemParameters.WorkArea;
        // The gap is the grid size, but never under 16 px.
        double gap = Math.Max(Settings.GridSize, 16);
        double margin = 24;
        double x = area.Left + margin;
        double y = area.Top + margin;
        double columnWidth = 0;
        // Hidden zones keep their place and are skipped.
        foreach (var m in Widgets.Where(w => w.Kind == WidgetKind.Zone && !w.Hidden))
        {
            var frame = m.Frame;
            // Starts a new column when the zone would cross the bottom margin, unless it is
            // already first in its column. With top 0, bottom 1000 and 400 px zones, they land at
            // y = 24 and 440, and the third wraps because 856 + 400 > 976.
            if (y + frame.H > area.Bottom - margin && y > area.Top + margin)
            {
                x += columnWidth + gap;
                y = area.Top + margin;
                columnWidth = 0;
            }
            var moved = frame;
            moved.X = x;
            moved.Y = y;
            m.Frame = moved;
            y += frame.H + gap;
            columnWidth = Math.Max(columnWidth, frame.W);
        }
    }

    /// <summary>
    /// Places items relative to the work area: clock and calendar stacked on the right, now playing
    /// at the bottom right, and three desktop zones on the left with 20 px between them. The last
    /// zone uses unsorted mode, which satisfies EnsureCatchAll.
    /// </summary>
    static IEnumerable<WidgetItem> StarterLayout()
    {
        var area = SystemParameters.WorkArea;
        double m = 30, right = area.Right - m - 260;
        string desk = Paths.Desktop;
        yield return new WidgetItem { Kind = WidgetKind.Clock, Frame = new Rect(right, area.Top + m, 260, 130) };
        yield return new WidgetItem { Kind = WidgetKind.Calendar, Frame = new Rect(right, area.Top + m + 150, 260, 230) };
        yield return new WidgetItem { Kind = WidgetKind.NowPlaying, Frame = new Rect(area.Right - m - 320, area.Bottom - m - 140, 320, 140) };
        yield return new WidgetItem
        {
            Kind = WidgetKind.Zone,
            Frame = new Rect(area.Left + m, area.Top + m, 340, 230),
            Config = new()
            {
                ["title"] = ConfigValue.Of("Documents"),
                ["mode"] = ConfigValue.Of("rules"),
                ["source"] = ConfigValue.Of(desk),
                ["accentHex"] = ConfigValue.Of("#0A84FF"),
                ["kinds"] = ConfigValue.Of(new[] { "documents", "pdfs", "spreadsheets", "presentations" }),
            },
        };
        yield return new WidgetItem
        {
            Kind = WidgetKind.Zone,
            Frame = new Rect(area.Left + m, area.Top + m + 250, 340, 200),
            Config = new()
            {
                ["title"] = ConfigValue.Of("Images & Screenshots"),
                ["mode"] = ConfigValue.Of("rules"),
                ["source"] = ConfigValue.Of(desk),
                ["accentHex"] = ConfigValue.Of("#BF5AF2"),
                ["kinds"] = ConfigValue.Of(new[] { "images", "screenshots" }),
            },
        };
        yield return new WidgetItem
        {
            Kind = WidgetKind.Zone,
            Frame = new Rect(area.Left + m, area.Top + m + 470, 340, 200),
            Config = new()
            {
                ["title"] = ConfigValue.Of("Other Files"),
                ["mode"] = ConfigValue.Of("unsorted"),
                ["source"] = ConfigValue.Of(desk),
                ["accentHex"] = ConfigValue.Of("#FF9F0A"),
            },
        };
    }

    /// <summary>
    /// Yields only the executables that exist, so the list may be shorter or empty.
    /// </summary>
    static IEnumerable<string> DefaultApps()
    {
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (var path in new[] { Path.Join(win, "explorer.exe"), Path.Join(win, @"System32\notepad.exe"), Path.Join(win, @"System32\calc.exe") })
            if (File.Exists(path)) yield return path;
    }

    void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
