using System;
using System.Collections.Generic;

namespace SyveTix.Core;

/// <summary>Pure geometry for the desktop: snapping and grab-bar clamping.</summary>
public static class Snapper
{
    /// <summary>
    /// Keeps a widget inside <paramref name="area"/>, so it can always be grabbed by its
    /// title bar.
    /// </summary>
    public static Rect Clamp(Rect r, Rect area)
    {
        // An EMPTY work area is engine state, not geometry. Clamping against it produces
        // NEGATIVE sizes, which then poison SetWindowPos and every later snap.
        if (area.W <= 0 || area.H <= 0) return r;
        // When the widget is wider than the area, Max picks area.X, so its left edge is pinned to
        // the area's left edge.
        var x = Math.Min(Math.Max(r.X, area.X), Math.Max(area.X, area.MaxX - r.W));
        // The title bar is the grab bar: the top edge always lands inside the area.
        var y = Math.Min(Math.Max(r.Y, area.Y), Math.Max(area.Y, area.MaxY - r.H));
        // Only the position moves; the size is never changed here.
        return r with { X = x, Y = y };
    }

    /// <summary>Round a coordinate to the grid; a grid of 1 or less rounds to whole pixels.</summary>
    public static double Grid(double v, double grid)
        => grid > 1 ? Math.Round(v / grid) * grid : Math.Round(v);

    /// <summary>
    /// The nearest guide, or null when nothing is within <paramref name="threshold"/>.
    /// </summary>
    public static double? Nearest(double value, IEnumerable<double> guides, double threshold = 8)
    {
        // No guides, or none close enough, gives null.
        double? best = null;
        var bestDist = threshold;
        foreach (var g in guides)
        {
            var d = Math.Abs(g - value);
            // A guide exactly at the threshold still counts. On equal distances the later guide
            // wins.
            if (d <= bestDist) { best = g; bestDist = d; }
        }
        return best;
    }
}
