using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Widgets;

namespace SyveTix.Windows;

/// <summary>
/// Owns every desktop card window. Each widget gets its own WidgetModel-backed
/// window docked to the desktop layer.
/// </summary>
public sealed class DesktopHost
{
    private readonly AppState _state;
    private readonly Dictionary<Guid, WidgetWindow> _windows = new();
    // Secondary-display mirrors: widget id → (display key → window).
    private readonly Dictionary<Guid, Dictionary<string, WidgetWindow>> _mirrors = new();
    /// <summary>
    /// The timer needs one quiet second after the last display message before it re-resolves
    /// frames.
    /// </summary>
    private readonly DispatcherTimer _displayDebounce = new() { Interval = TimeSpan.FromSeconds(1) };

    public DesktopHost(AppState state)
    {
        _state = state;
    }

    public void Start()
    {
        _state.Widgets.CollectionChanged += (_, _) => Sync();
        // Guided-setup replacements count as many single events — coalesce into one pass
        // before anything re-resolves frames (see AppState.WidgetsReplaced).
        _state.WidgetsReplaced += Sync;
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.AllHidden))
            {
                RefreshVisibility();
            }
            if (e.PropertyName == "ZonesReplaceIcons")
            {
                ApplyIconPolicy();
            }
        };
        // A zone mutation (even ungrouped) means the desktop has icons to own — engage
        // the all-icons policy (catch-all group).
        _state.ZonesDidChange += ApplyIconPolicy;
        _displayDebounce.Tick += (_, _) =>
        {
            // The timer would otherwise repeat, so it stops on its first tick and fires once per
            // burst.
            _displayDebounce.Stop();
            ScreensChanged(false);
        };
        // Re-resolve widget positions when the display configuration changes. Debounced:
        // docking/undocking fires a burst of messages, and re-resolving mid-transition would
        // persist bogus boot-display frames.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // SystemEvents raises on another thread, so this is marshalled onto the dispatcher
            // first. Stop then Start restarts the countdown, so only the last message of a burst
            // counts.
            _displayDebounce.Stop();
            _displayDebounce.Start();
        });
        _state.LayersChanged += ApplyLayers;
        // Windows and their Frame handlers must exist before ScreensChanged moves frames, so
        // mirrors follow the moves.
        Sync();
        // The layout may have been saved on a different screen setup (home-office dock) —
        // resolve before the first interaction.
        ScreensChanged(true);
        ApplyIconPolicy();
    }

    private void Sync()
    {
        var ids = _state.Widgets.Select(w => w.Id).ToHashSet();

        // ToList snapshots the stale entries, because removing from _windows during enumeration
        // would throw.
        foreach (var (id, window) in _windows.Where(kv => !ids.Contains(kv.Key)).ToList())
        {
            window.Close();
            _windows.Remove(id);
            if (_mirrors.Remove(id, out var mirrors))
            {
                foreach (var mirror in mirrors.Values)
                {
                    mirror.Close();
                }
            }
        }

        // Only ids without a window get one, so the model handlers below attach once per widget.
        foreach (var model in _state.Widgets.Where(m => !_windows.ContainsKey(m.Id)))
        {
            var view = WidgetFactory.Create(model);
            var window = new WidgetWindow(model, view);
            _windows[model.Id] = window;
            model.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(WidgetModel.Hidden))
                {
                    Apply(model);
                }
                // A collapse resize on the primary re-derives mirror anchors/shift.
                if (e.PropertyName == nameof(WidgetModel.Frame) && _mirrors.TryGetValue(model.Id, out var twins))
                {
                    foreach (var twin in twins.Values)
                    {
                        twin.Reposition();
                    }
                }
            };
            model.ConfigChanged += key =>
            {
                if (key == "allDisplays")
                {
                    SyncMirrors();
                }
                if (key == "layer")
                {
                    ApplyLayers();
                }
            };
            window.IsVisibleChanged += (_, _) => model.IsVisibleOnScreen = window.IsVisible;
        }
        // Mirrors, visibility and stacking are recomputed for all widgets after each sync, not
        // just for new ones.
        SyncMirrors();
        RefreshVisibility();
        ApplyLayers();
    }

    /// <summary>
    /// Maintains read-only mirror windows for widgets with "allDisplays" on other
    /// monitors. Each mirror repositions itself from the primary's frame.
    /// </summary>
    private void SyncMirrors()
    {
        var workAreas = Displays.WorkAreas();
        foreach (var model in _state.Widgets)
        {
            var want = new HashSet<string>();
            // With the flag off or a single work area, want stays empty and every existing mirror
            // of the widget is closed.
            if (model.Config.Bool("allDisplays", false) && workAreas.Count > 1)
            {
                // The display holding the primary frame gets no mirror. For example, with displays
                // A, B and C and the widget on B, mirrors go to A and C.
                var (primaryKey, _) = Displays.Containing(model.Frame);
                foreach (var (key, _) in workAreas)
                {
                    if (key != primaryKey)
                    {
                        want.Add(key);
                    }
                }
            }

            // TryGetValue leaves have null when absent; the empty fallback lets the steps below
            // run unconditionally.
            _mirrors.TryGetValue(model.Id, out var have);
            have ??= new Dictionary<string, WidgetWindow>();
            foreach (var (key, window) in have.Where(kv => !want.Contains(kv.Key)).ToList())
            {
                window.Close();
                have.Remove(key);
            }
            foreach (var key in want.Where(key => !have.ContainsKey(key)))
            {
                have[key] = new WidgetWindow(model, WidgetFactory.Create(model), key);
            }
            // Every mirror repositions, not only new ones, because the primary frame may have
            // moved.
            foreach (var window in have.Values)
            {
                window.Reposition();
            }
            // Empty maps are dropped, so _mirrors only holds widgets that have at least one
            // mirror.
            if (have.Count > 0)
            {
                _mirrors[model.Id] = have;
            }
            else
            {
                _mirrors.Remove(model.Id);
            }
            // Apply brings newly created mirrors into line with the Hidden and AllHidden state.
            Apply(model);
        }
    }

    /// <summary>
    /// Stacks docked widgets by their layer value: in descending layer order each window
    /// (and its mirrors) is sent to the bottom, so higher layers end up above lower ones.
    /// Floating widgets are left untouched.
    /// </summary>
    private void ApplyLayers()
    {
        // Example: layers 2, 1 and 0 are sent to the bottom in that order, ending with 0 lowest
        // and 2 highest.
        foreach (var model in _state.Widgets.Where(m => !m.Config.Bool("floating", false)).OrderByDescending(m => m.Config.Num("layer", 0)))
        {
            var handles = new List<IntPtr>();
            if (_windows.TryGetValue(model.Id, out var win))
            {
                handles.Add(win.Hwnd);
            }
            if (_mirrors.TryGetValue(model.Id, out var twins))
            {
                handles.AddRange(twins.Values.Select(c => c.Hwnd));
            }
            // Windows without a handle yet are skipped.
            foreach (var hwnd in handles.Where(h => h != IntPtr.Zero))
            {
                Native.SetWindowPos(hwnd, Native.HWND_BOTTOM, 0, 0, 0, 0,
                    Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
            }
        }
    }

    private void RefreshVisibility()
    {
        foreach (var model in _state.Widgets)
        {
            Apply(model);
        }
    }

    private void Apply(WidgetModel model)
    {
        // Mirrors are handled only through their primary; a widget with no primary window is left
        // alone.
        if (!_windows.TryGetValue(model.Id, out var window))
        {
            return;
        }
        var all = new List<WidgetWindow> { window };
        if (_mirrors.TryGetValue(model.Id, out var twins))
        {
            all.AddRange(twins.Values);
        }
        foreach (var w in all)
        {
            // Either flag hides a window. Show is called only on windows that are not already
            // visible.
            if (model.Hidden || _state.AllHidden)
            {
                w.Hide();
            }
            else if (!w.IsVisible)
            {
                w.Show();
            }
        }
    }

    /// <summary>
    /// The showAll recovery path: un-hide a widget, show its window at reduced opacity
    /// and re-apply its theme so an empty-state never masquerades as a bug.
    /// </summary>
    public void Reveal(WidgetModel model)
    {
        model.Hidden = false;
        // Clearing AllHidden affects every widget, not only this one.
        _state.AllHidden = false;
        if (_windows.TryGetValue(model.Id, out var window))
        {
            window.Show();
            window.Opacity = 0.3;
            // The theme is queued at Background priority so it runs after the window's show work.
            window.Dispatcher.InvokeAsync(window.ApplyTheme, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Zones replace the desktop icons: when the setting is on and at least one zone
    /// exists, the catch-all group is ensured and the real icon layer is hidden.
    /// Otherwise the icons are shown. The tray can always restore/hide icons manually.
    /// </summary>
    private void ApplyIconPolicy()
    {
        if (_state.Settings.ZonesReplaceIcons && _state.DesktopZones.Any())
        {
            // The catch-all group is ensured before the icons are hidden, so the icons have a zone
            // to land in.
            _state.EnsureCatchAll();
            DesktopIcons.Hide();
        }
        else
        {
            DesktopIcons.Show();
        }
    }

    /// <summary>
    /// Re-resolves every widget's frame for the current display set. A changed display
    /// key, or the first pass at startup, counts as a change; a frame that stays put is
    /// recorded for the set when none was saved for it yet.
    /// </summary>
    private void ScreensChanged(bool initial)
    {
        var areas = Displays.WorkAreas().Select(a => a.Area).ToList();
        // With no work areas, nothing is resolved, and the frames and CurrentKey stay untouched.
        if (areas.Count == 0)
        {
            return;
        }
        var current = Displays.ComputeKey();
        // The comparison must come before CurrentKey is overwritten.
        bool changed = current != Displays.CurrentKey;
        Displays.CurrentKey = current;
        var primaryArea = Displays.PrimaryWorkArea;
        foreach (var widget in _state.Widgets)
        {
            SyveTix.Core.Rect? cached = widget.DisplayFrames.TryGetValue(current, out var saved) ? saved : null;
            var frame = DisplayLayout.Resolve(widget.Frame, cached, areas, primaryArea,
                changed | initial);
            // Frame is assigned only when it differs, which avoids change notifications that
            // reposition mirrors.
            if (frame != widget.Frame)
            {
                widget.Frame = frame;
            }
            else if (cached is null)
            {
                // Only an unchanged frame with no saved entry is recorded for this display key.
                widget.RecordDisplayFrame(current, frame);
            }
        }
        // Mirror targets depend on the display set, so they are re-derived after frames settle.
        SyncMirrors();
    }
}
