/*
 * Wraps one WidgetItem so the UI can observe it: reads pass straight through to the item, and each
 * setter changes the item only when the value actually differs. Every real change raises
 * PropertyChanged and asks AppState to schedule a save. Config changes also fire ConfigChanged
 * with the key, and zone widgets notify AppState that zones changed. The Frame setter records each
 * finite frame under the current display's key, so positions are remembered per display.
 */
using System.Runtime.CompilerServices;
using SyveTix.Core;

namespace SyveTix.Windows.App;

/// <summary>Observable bridge over a <see cref="WidgetItem"/> for the UI, which renders from the model.</summary>
public sealed class WidgetModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Held on the model rather than the item, so it is left out of Snapshot and changing it raises
    /// no notification or save.
    /// </summary>
    public bool IsVisibleOnScreen { get; set; } = true;
    private readonly WidgetItem _item;

    public WidgetModel(WidgetItem item) => _item = item;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public Guid Id => _item.Id;
    public WidgetKind Kind => _item.Kind;
    public IReadOnlyDictionary<string, ConfigValue> Config => _item.Config;

    /// <summary>Detached copy for Cancel/snapshot. Observers are not copied.</summary>
    public WidgetItem Snapshot() => _item.Clone();

    public Rect Frame
    {
        get => _item.Frame;
        set
        {
            // The equality guard keeps a repeated assignment from raising PropertyChanged or
            // scheduling a save.
            if (_item.Frame == value) return;
            _item.Frame = value;
            // Non-finite frames are applied to the item but never stored in DisplayFrames, so they
            // cannot replace a remembered per-display position.
            if (value.IsFinite) _item.DisplayFrames[Desktop.Displays.CurrentKey] = value;  // dropped position is per display
            Changed();
        }
    }

    public IReadOnlyDictionary<string, Rect> DisplayFrames => _item.DisplayFrames;
    /// <summary>
    /// Writes without calling Changed, so it raises no PropertyChanged and schedules no save;
    /// non-finite rects are ignored.
    /// </summary>
    public void RecordDisplayFrame(string key, Rect r) { if (r.IsFinite) _item.DisplayFrames[key] = r; }

    public bool Hidden
    {
        get => _item.Hidden;
        set { if (_item.Hidden != value) { _item.Hidden = value; Changed(); } }
    }

    /// <summary>Invoked alongside the model-wide Changed (after config changes) — lets the widget window
    /// react to specific keys (e.g. floating → swap Topmost) without every widget polling.</summary>
    public event Action<string>? ConfigChanged;

    public void Set(string key, ConfigValue? value)
    {
        if (value is null)
        {
            // Removing a key that is not present returns at once, with no events.
            if (!_item.Config.Remove(key)) return;
        }
        else
        {
            // Assigning a value equal to the stored one is a no-op, so listeners are not triggered
            // by repeated writes.
            if (_item.Config.TryGetValue(key, out var old) && old.Equals(value)) return;
            _item.Config[key] = value;
        }
        // ConfigChanged fires before the model-wide notification, and both fire only after the
        // dictionary holds the new value.
        ConfigChanged?.Invoke(key);
        Changed(nameof(Config));
    }

    public void Set(string key, string? v) => Set(key, ConfigValue.Of(v));
    public void Set(string key, double v) => Set(key, ConfigValue.Of(v));
    public void Set(string key, bool v) => Set(key, ConfigValue.Of(v));
    public void Set(string key, IEnumerable<string>? v) => Set(key, ConfigValue.Of(v));

    public string DisplayName
    {
        get
        {
            // A non-empty "title" always wins; otherwise a Label widget shows its "text"
            // (defaulting to "Label") and other kinds show their kind's title.
            var custom = Config.Str("title");
            if (custom.Length > 0) return custom;
            return Kind == WidgetKind.Label ? Config.Str("text", "Label") : Kind.Title();
        }
    }

    /// <summary>
    /// From the Frame or Hidden setters, CallerMemberName supplies "Frame" or "Hidden"; Set passes
    /// "Config" explicitly.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new(name));
        AppState.Current.ScheduleSave();
        if (Kind == WidgetKind.Zone && name == nameof(Config)) AppState.Current.ZonesChanged();
    }
}
