using System;
using SyveTix.Windows.Desktop;

namespace SyveTix.Windows;

/// <summary>
/// Shows/hides the real desktop icons via the desktop icon list window. Hiding is
/// reversible from the tray and restored on quit when the setting is on.
/// </summary>
public static class DesktopIcons
{
    public static bool AreVisible
    {
        get
        {
            var view = Native.DesktopIconList();
            // A missing icon list window counts as visible, so callers never treat "not found" as
            // "hidden".
            return view == IntPtr.Zero || Native.IsWindowVisible(view);
        }
    }

    public static void Hide()
    {
        var view = Native.DesktopIconList();
        // Hide and Show do nothing when the icon list window can't be found.
        if (view != IntPtr.Zero)
        {
            Native.ShowWindow(view, Native.SW_HIDE);
        }
    }

    public static void Show()
    {
        var view = Native.DesktopIconList();
        if (view != IntPtr.Zero)
        {
            Native.ShowWindow(view, Native.SW_SHOW);
        }
    }
}
