using System.Windows;
using SyveTix.Core;
using DRect = SyveTix.Core.Rect;

namespace SyveTix.Windows.Desktop;

public static class Displays
{
    // Identifies the current monitor set by device names and physical bounds.
    public static string ComputeKey()
        => DisplayLayout.Key(System.Windows.Forms.Screen.AllScreens.Select(s => (s.DeviceName, new DRect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height))));

    /// <summary>
    /// Evaluated once at type load; callers must assign it to track later monitor changes.
    /// </summary>
    public static string CurrentKey { get; set; } = ComputeKey();

    // Bounds/WorkingArea are physical px; the WPF layout system is device-independent px. Divide by the
    // primary DPI scale so 1080p@125% yields 1536x864 DIPs, not 1920x1080.
    private static double Scale => (System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Width ?? 0) is var w && w > 0 && SystemParameters.PrimaryScreenWidth is var d && d > 0 ? w / d : 1;
    /// <summary>
    /// Origins scale too: a monitor at X=1920 with scale 1.25 starts at 1536 DIPs.
    /// </summary>
    private static DRect ToDip(System.Drawing.Rectangle r) { var s = Scale; return new(r.X / s, r.Y / s, r.Width / s, r.Height / s); }

    /// Usable areas in DIPs (excluding taskbar/appbars), keyed by DeviceName.
    public static IReadOnlyList<(string Id, DRect Area)> WorkAreas()
        => System.Windows.Forms.Screen.AllScreens.Select(s => (s.DeviceName, ToDip(s.WorkingArea))).ToList();

    /// <summary>
    /// SystemParameters already reports DIPs, so no ToDip here.
    /// </summary>
    public static DRect PrimaryWorkArea { get { var a = System.Windows.SystemParameters.WorkArea; return new(a.Left, a.Top, a.Width, a.Height); } }

    public static DRect? Area(string id)
        => WorkAreas().Where(a => a.Id == id).Select(a => (DRect?)a.Area).FirstOrDefault();

    /// The monitor whose work area overlaps a frame (a dragged widget) most; the primary work area when none does.
    public static (string Id, DRect Bounds) Containing(DRect f)
    {
        // With no screens, FirstOrDefault yields a default tuple whose overlap is 0, so the
        // primary fallback applies.
        var best = WorkAreas().OrderByDescending(a => Overlap(a.Area, f)).FirstOrDefault();
        return Overlap(best.Area, f) > 0 ? best : ("", PrimaryWorkArea);
    }

    /// <summary>
    /// Edges that only touch give zero width, so they don't count as overlap; e.g. 0-100 and 50-150
    /// overlap by 50.
    /// </summary>
    private static double Overlap(DRect a, DRect b) =>
        Math.Min(a.MaxX, b.MaxX) - Math.Max(a.X, b.X) is var w && w > 0
            ? (Math.Min(a.MaxY, b.MaxY) - Math.Max(a.Y, b.Y) is var h && h > 0 ? w * h : 0) : 0;
}
