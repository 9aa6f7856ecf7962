/*
 * Tests the geometry helpers that keep widget frames on screen. DisplayLayout builds an
 * order-independent key for a monitor setup, tests visibility, picks a frame when the setup or the
 * saved state calls for it, and maps a frame from one area to another. Snapper clamps a frame into
 * an area, rounds to a grid and picks the nearest guide.
 */
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class DisplayLayoutTests
{
    /// <summary>
    /// A 1920x1080 primary with a 1280x720 screen to its right, used by every visibility and
    /// Resolve case.
    /// </summary>
    static readonly Rect Screen = new(0, 0, 1920, 1080);
    static readonly Rect Right = new(1920, 0, 1280, 720);

    [Fact]
    public void KeyIsSortedAndIgnoresOrder()
    {
        // Each screen is written name@x,y,WxH, sorted by name and joined with |, so the order of
        // the input does not change the key.
        var a = DisplayLayout.Key([("B", Right), ("A", Screen)]);
        Assert.Equal("A@0,0,1920x1080|B@1920,0,1280x720", a);
        Assert.Equal(a, DisplayLayout.Key([("A", Screen), ("B", Right)]));
    }

    [Fact]
    public void VisibleNeedsMoreThan40By30()
    {
        // More than 40 by 30 must overlap a screen. At x 1880 exactly 40 px remain and the frame
        // fails, while 1879 leaves 41 and passes. In height, 1050 leaves 30 and 1049 leaves 31.
        Assert.False(DisplayLayout.IsVisible(new Rect(1880, 0, 300, 200), [Screen]));
        Assert.True(DisplayLayout.IsVisible(new Rect(1879, 0, 300, 200), [Screen]));
        Assert.False(DisplayLayout.IsVisible(new Rect(0, 1050, 300, 200), [Screen]));
        Assert.True(DisplayLayout.IsVisible(new Rect(0, 1049, 300, 200), [Screen]));
    }

    [Fact]
    public void ResolveBranches()
    {
        // The arguments run: current frame, saved frame, screens, primary, and whether the display
        // setup changed.
        var onRight = new Rect(2000, 100, 300, 200);
        var saved = new Rect(100, 100, 300, 200);
        // A changed setup puts a widget back where it was saved.
        Assert.Equal(saved, DisplayLayout.Resolve(onRight, saved, [Screen, Right], Screen, true));
        // Unchanged, a visible widget stays.
        Assert.Equal(onRight, DisplayLayout.Resolve(onRight, saved, [Screen, Right], Screen, false));
        // Off every screen it is brought into the primary, 20 px in.
        Assert.Equal(new Rect(1600, 100, 300, 200), DisplayLayout.Resolve(onRight, null, [Screen], Screen, true));
        // A non-finite frame gets a default size at the primary's corner.
        Assert.Equal(new Rect(20, 20, 300, 200), DisplayLayout.Resolve(new Rect(double.NaN, 0, 1, 1), null, [Screen], Screen, false));
        // Too big for the primary: shrunk to it less 40 px.
        Assert.Equal(new Rect(20, 20, 1240, 680), DisplayLayout.Resolve(new Rect(5000, 0, 3000, 3000), null, [Right with { X = 0 }], Right with { X = 0 }, false));
    }

    [Fact]
    public void MapKeepsTheRelativePlace()
    {
        // The left edge keeps its share of the free space. In the source, 350 of 700 free is half,
        // and half of the target's 1300 free is 650, so x becomes 2000 + 650 = 2650. The size does
        // not change.
        Assert.Equal(new Rect(2650, 0, 300, 200), DisplayLayout.Map(new Rect(350, 0, 300, 200), new Rect(0, 0, 1000, 1000), new Rect(2000, 0, 1600, 1000)));
        // Filling the source area: centred in the target.
        Assert.Equal(new Rect(150, 0, 1000, 200), DisplayLayout.Map(new Rect(0, 0, 1000, 200), new Rect(0, 0, 1000, 1000), new Rect(0, 0, 1300, 1000)));
    }
}

public class SnapperTests
{
    [Fact]
    public void ClampKeepsTheWidgetInsideAndIgnoresAnEmptyArea()
    {
        var area = new Rect(0, 0, 1000, 800);
        // A frame past the right edge slides back to x 700 so it ends at 1000, and y -50 becomes
        // 0. A frame wider than the area keeps its width and is pinned to the left edge, and a
        // zero-width area leaves the frame untouched.
        Assert.Equal(new Rect(700, 0, 300, 200), Snapper.Clamp(new Rect(900, -50, 300, 200), area));
        Assert.Equal(new Rect(0, 0, 1200, 200), Snapper.Clamp(new Rect(100, 0, 1200, 200), area));
        var r = new Rect(-500, -500, 10, 10);
        Assert.Equal(r, Snapper.Clamp(r, new Rect(0, 0, 0, 800)));
    }

    [Fact]
    public void GridRoundsToTheGridOrToPixels()
    {
        // Grid rounds to the nearest multiple, so 16 becomes 20 on a 10 grid, and a grid of 1 just
        // rounds 13.6 to 14.
        Assert.Equal(20, Snapper.Grid(16, 10));
        Assert.Equal(14, Snapper.Grid(13.6, 1));
    }

    [Fact]
    public void NearestTakesTheClosestGuideWithinTheThreshold()
    {
        // Only guides within 8 count. 90 is 10 away and loses to 108, a tie at 8 between 92 and
        // 108 returns 108, and 91 and 109, both 9 away, give null.
        Assert.Equal(108, Snapper.Nearest(100, [90, 108, 200]));
        Assert.Equal(108, Snapper.Nearest(100, [92, 108]));
        Assert.Null(Snapper.Nearest(100, [91, 109]));
    }
}
