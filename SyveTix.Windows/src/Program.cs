using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Studio;
using SyveTix.Windows.Widgets;

namespace SyveTix.Windows;

/// <summary>
/// SyveTix host entry point. Builds a .NET 8 WPF application that renders the
/// shared card renderers into per-widget desktop-level windows, with
/// drag-to-place, a tray icon, and a Studio for configuration.
///
/// Build on Windows:  dotnet build -c Release
/// Run:               dotnet run -c Release
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main()
    {
        // Single-instance guard: a second launch would stack duplicate tray icons and
        // competing desktop windows.
        using var mutex = new System.Threading.Mutex(true, @"Local\SyveTix.SingleInstance", out bool createdNew);
        // The mutex stays owned until Main returns, because its using scope spans app.Run; a later
        // launch sees createdNew false and exits with code 0.
        if (!createdNew)
        {
            return 0;
        }

        // With OnExplicitShutdown, closing the Studio or every widget window does not end the
        // process; only an explicit Shutdown call, such as the tray's Quit, does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var state = new AppState(new LayoutStore(LayoutStore.DefaultFolder()));
        var host = new DesktopHost(state);
        var tray = new TrayIcon(state, host);

        // Subscribe organizer signals before the host starts, so the first scan observes a
        // stable desktop and doesn't re-fire on its own icon movements.
        var organizer = new Services.OrganizerService(state);

        // Lock/disconnect pauses the ticker; logoff/shutdown saves and, when the setting
        // is on, brings the desktop icons back.
        Microsoft.Win32.SystemEvents.SessionSwitch += (_, e) =>
        {
            // Only lock and disconnect reasons pause the ticker; any other switch reason, such as
            // unlock or reconnect, resumes it.
            bool inactive = e.Reason
                is Microsoft.Win32.SessionSwitchReason.SessionLock
                or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect
                or Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect;
            Desktop.Ticker.SetPaused(inactive);
        };
        // Both session end and normal exit route here; the _shutDown flag makes whichever fires
        // second a no-op.
        Microsoft.Win32.SystemEvents.SessionEnding += (_, _) => Shutdown(state);
        app.Exit += (_, _) => Shutdown(state);

        // Host startup runs inside Startup so Application.Current and its dispatcher exist, since
        // DesktopHost posts to them.
        app.Startup += (_, _) =>
        {
            host.Start();
            organizer.Start();
            if (!state.Settings.Onboarded)
            {
                StudioWindow.Show(StudioSection.Welcome);
            }
        };

        try
        {
            return app.Run();
        }
        finally
        {
            // The tray icon is removed even when Run throws, so no icon is left behind in the
            // notification area.
            tray.Dispose();
        }
    }

    private static bool _shutDown;

    private static void Shutdown(AppState state)
    {
        // Shutdown runs at most once: one save, and one icon restore.
        if (_shutDown)
        {
            return;
        }
        _shutDown = true;
        state.SaveNow();
        if (state.Settings.RestoreIconsOnQuit)
        {
            DesktopIcons.Show();
        }
    }
}
