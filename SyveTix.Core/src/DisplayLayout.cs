using System;
using System.Collections.Generic;
using System.Linq;

namespace SyveTix.Core;

/// <summary>
/// What the app should do with widgets when the monitor setup changes. Pure: it takes the
/// monitors and the widgets and says what should be on screen, so every edge case is a test.
/// </summary>
public static class DisplayLayout
{
    /// <summary>What this setup looks like, as one string.</summary>
    public static string Key(IEnumerable<(string Device, Rect Bounds)> screens) =>
        string.Join("|", screens
            .Select(s => FormattableString.Invariant($"{s.Device}@{(int)s.Bounds.X},{(int)s.Bounds.Y},{(int)s.Bounds.W}x{(int)s.Bounds.H}"))
            .OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>
    /// True when enough of the widget to grab sits inside one of the monitors: more than
    /// 40 px wide and 30 px high.
    /// </summary>
    public static bool IsVisible(Rect r, IEnumerable<Rect> screens)
        => screens.Any(s =>
        {
            // The overlap is negative when the two do not meet, so the tests below also reject
            // disjoint pairs. For a widget spanning 0–300 and a screen starting at 260, w = 40,
            // which is not visible.
            var w = Math.Min(r.MaxX, s.MaxX) - Math.Max(r.X, s.X);
            var h = Math.Min(r.MaxY, s.MaxY) - Math.Max(r.Y, s.Y);
            return w > 40 && h > 30;   // enough to grab the title bar and drag it back out
        });

    /// <summary>
    /// Where a widget belongs after the setup changed, given where it is, where it was
    /// saved, and the monitors that exist now.
    /// </summary>
    public static Rect Resolve(Rect current, Rect? saved, IReadOnlyList<Rect> screens, Rect primary, bool setupChanged)
    {
        // The setup changed and the saved spot is on a monitor: put it back there.
        if (setupChanged && saved is { } s && s.IsFinite && IsVisible(s, screens))
            return s;

        // It is on a screen: leave it.
        if (current.IsFinite && IsVisible(current, screens)) return current;

        // Off every monitor and nowhere remembered: bring it inside the primary monitor.
        var r = current.IsFinite ? current : new Rect(primary.X + 20, primary.Y + 20, 300, 200);
        // The size shrinks to the primary monitor minus a 40 px margin, but never below 40. On a
        // 1280×720 primary the limit is 1240×680.
        r = r with
        {
            W = Math.Min(r.W, Math.Max(40, primary.W - 40)),
            H = Math.Min(r.H, Math.Max(40, primary.H - 40)),
        };
        // Clamped into the primary monitor, 20 px in from each edge.
        var home = primary with { X = primary.X + 20, Y = primary.Y + 20, W = primary.W - 40, H = primary.H - 40 };
        // If the primary is 40 px or smaller on an axis, home has no positive size and Clamp
        // returns r unmoved.
        return Snapper.Clamp(r, home);
    }

    /// <summary>
    /// Carries a rectangle from one area to another, keeping its relative place on each axis.
    /// The size is shrunk to fit the target area.
    /// </summary>
    public static Rect Map(Rect f, Rect from, Rect to)
    {
        // The size never grows, it only shrinks to fit the target.
        var w = Math.Min(f.W, to.W);
        var h = Math.Min(f.H, to.H);
        return new Rect(Axis(f.X, w, from.X, from.W, to.X, to.W), Axis(f.Y, h, from.Y, from.H, to.Y, to.H), w, h);

        static double Axis(double v, double size, double aMin, double aLen, double bMin, double bLen)
        {
            var aRoom = aLen - size;
            var bRoom = bLen - size;
            // When the rectangle fills either area there is no relative place to keep, so it is
            // centred in the target, or put at bMin if it is wider.
            if (aRoom <= 0 || bRoom <= 0) return bMin + Math.Max(0, bRoom) / 2;
            // The position is kept as a fraction of the free room. Take x 350 and width 300 in an
            // area from 0 wide 1000: that is 0.5 of 700. In an area from 2000 wide 1600 it lands
            // at 2000 + 0.5 × 1300 = 2650.
            return bMin + Math.Clamp((v - aMin) / aRoom, 0, 1) * bRoom;
        }
    }
}
