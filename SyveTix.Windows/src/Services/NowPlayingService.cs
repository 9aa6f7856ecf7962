/*
 * Tracks the system media session for all consumers through one shared instance. The first Retain
 * requests the session manager and subscribes to current-session changes. Attach then hooks the
 * current session's property and playback events, and Refresh copies its title, artist, app id and
 * play state before raising Changed. Events from Windows are run through the WPF dispatcher before
 * they touch state, and the last Release unsubscribes everything. Send forwards transport commands
 * to whichever session is current.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Windows.Media.Control;
using SyveTix.Core;

namespace SyveTix.Windows.Services;

/// <summary>System media transport controls now-playing info. Ref-counted over all consumers; stays
/// empty on any failure.</summary>
public sealed class NowPlayingService
{
    public static NowPlayingService Shared { get; } = new();

    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private GlobalSystemMediaTransportControlsSession? _session;
    private int _refs;
    public string Title { get; private set; } = "";
    public string Artist { get; private set; } = "";
    public string App { get; private set; } = "";
    public bool Playing { get; private set; }
    public event Action? Changed;

    public async void Retain()
    {
        try
        {
            // The count rises before the await, so only the first Retain requests a manager.
            if (++_refs == 1)
            {
                _mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                _mgr.CurrentSessionChanged += OnCurrentSessionChanged;
                Attach();
            }
        }
        catch (Exception e) when (e is System.InvalidOperationException or COMException or UnauthorizedAccessException) { }
    }

    public void Release()
    {
        // Clamped at zero so surplus Release calls can't leave the count negative; the next Retain
        // then requests a fresh manager.
        // The handlers are taken off, so a released manager and session stop calling in.
        if (--_refs <= 0)
        {
            _refs = 0; Unhook(); _session = null;
            if (_mgr is not null) _mgr.CurrentSessionChanged -= OnCurrentSessionChanged;
            _mgr = null;
        }
    }

    /// <summary>
    /// Both handlers re-run their work through Dispatch, so state changes and Changed happen on the
    /// dispatcher thread.
    /// </summary>
    private void OnCurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager _, object __) => Dispatch(Attach);
    private void OnSessionChanged(GlobalSystemMediaTransportControlsSession _, object __) => Dispatch(Refresh);

    private void Unhook()
    {
        if (_session is null) return;
        _session.MediaPropertiesChanged -= OnSessionChanged;
        _session.PlaybackInfoChanged -= OnSessionChanged;
    }

    private void Attach()
    {
        // The old session's handlers go first, so a switched or re-reported session doesn't
        // stack them.
        Unhook();
        _session = _mgr?.GetCurrentSession();
        // With no current session, consumers are still notified so they can show the cleared
        // fields.
        if (_session is null) { Title = ""; Artist = ""; Playing = false; Changed?.Invoke(); return; }
        _session.MediaPropertiesChanged += OnSessionChanged;
        _session.PlaybackInfoChanged += OnSessionChanged;
        Refresh();
    }

    private async void Refresh()
    {
        // Takes a copy of the field, so a later Attach or Release that replaces _session doesn't
        // change which session this awaited read uses.
        var s = _session;
        if (s is null) return;
        try
        {
            var p = await s.TryGetMediaPropertiesAsync();
            Title = Validators.Clip(p?.Title, 300);
            Artist = Validators.Clip(p?.Artist, 300);
            App = Validators.Clip(s.SourceAppUserModelId, 80);
            // Playing is true only for the Playing status; paused, stopped or a null playback info
            // all read as false.
            Playing = s.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            Changed?.Invoke();
        }
        catch (Exception e) when (e is System.InvalidOperationException or COMException) { }
    }

    public async void Send(string command)
    {
        var s = _session;
        if (s is null) return;
        try
        {
            // Command strings other than these three are ignored.
            switch (command)
            {
                case "next": await s.TrySkipNextAsync(); break;
                case "previous": await s.TrySkipPreviousAsync(); break;
                case "playpause": await s.TryTogglePlayPauseAsync(); break;
            }
        }
        catch (COMException) { }
    }

    /// <summary>
    /// When no WPF Application exists, the action is dropped.
    /// </summary>
    private static void Dispatch(Action a) => Application.Current?.Dispatcher.InvokeAsync(a);
}
