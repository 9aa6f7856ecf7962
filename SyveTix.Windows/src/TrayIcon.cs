/*
 * Shows a tray icon whose context menu is rebuilt from AppState each time it opens, so labels and
 * check marks follow the current edit, hide-all and profile state. Left-click and some menu items
 * open Studio sections, others flip AppState flags or call its actions, and Quit asks the WPF
 * application to shut down. Dispose hides the icon before disposing it.
 */
using System;
using System.Drawing;
using System.Windows;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Studio;
using WinForms = System.Windows.Forms;

namespace SyveTix.Windows;

/// <summary>
/// Tray icon. Left-click opens the Studio; the context menu offers
/// edit mode, hide-all, arrange-zones and quit.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly AppState _state;

    public TrayIcon(AppState state, DesktopHost host)
    {
        _state = state;
        _icon = new WinForms.NotifyIcon
        {
            Text = "SyveTix",
            Icon = MakeIcon(),
            Visible = true,
            ContextMenuStrip = new WinForms.ContextMenuStrip()
        };
        // Rebuilding on every Opening keeps the labels current; the constructor's Build call fills
        // the menu once before it is first opened.
        _icon.ContextMenuStrip.Opening += (_, _) => Build();
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
            {
                StudioWindow.Show(null);
            }
        };
        Build();
    }

    private void Add(WinForms.ContextMenuStrip m, string text, Action a, bool check = false)
    {
        var item = new WinForms.ToolStripMenuItem(text) { Checked = check };
        item.Click += (_, _) => a();
        m.Items.Add(item);
    }

    private void Build()
    {
        var m = _icon.ContextMenuStrip!;
        m.Items.Clear();
        // The label and check mark both come from IsEditing; the click toggles it, and the next
        // opening shows the flipped label.
        Add(m, _state.IsEditing ? "Done Editing Layout" : "Edit Layout", () => _state.IsEditing = !_state.IsEditing, _state.IsEditing);
        Add(m, _state.AllHidden ? "Show All Widgets" : "Hide All Widgets", () => _state.AllHidden = !_state.AllHidden);
        m.Items.Add(new WinForms.ToolStripSeparator());
        Add(m, "Add Widget…", () => StudioWindow.Show(StudioSection.Gallery));
        Add(m, "Arrange Zones", _state.ArrangeZones);
        // With no organizer instance the null-conditional call makes this item do nothing.
        Add(m, "Tidy Up Now", () => Services.OrganizerService.Instance?.RunNow());
        // The Profile submenu appears only when there are at least two profiles.
        if (_state.Settings.Profiles.Count > 1)
        {
            var profiles = new WinForms.ToolStripMenuItem("Profile");
            foreach (var profile in _state.Settings.Profiles)
            {
                // Copied into a local so each click lambda captures its own profile's id.
                var id = profile.Id;
                var p = new WinForms.ToolStripMenuItem(profile.Name)
                {
                    Checked = id == _state.Settings.ActiveProfileId
                };
                p.Click += (_, _) => _state.SwitchProfile(id);
                profiles.DropDownItems.Add(p);
            }
            m.Items.Add(profiles);
        }
        m.Items.Add(new WinForms.ToolStripSeparator());
        Add(m, "Open Studio", () => StudioWindow.Show(null));
        Add(m, "Quit SyveTix", () => Application.Current.Shutdown());
    }

    private static Icon MakeIcon()
    {
        // A missing embedded resource throws, so constructing the tray icon fails.
        using var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream("SyveTix.ico")
                           ?? throw new InvalidOperationException("Embedded icon missing");
        // Picks the icon size that matches the system small-icon metric.
        return new Icon(stream, WinForms.SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
