/*
 * Checks ConfigValue equality and the typed readers on a config dictionary, that WidgetItem.Clone
 * shares no collections with its source, and that Presets holds one preset per widget kind, each
 * at least that kind's minimum size, with the zone modes listed.
 */
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class ModelTests
{
    [Fact]
    public void ConfigValuesCompareByValueAndMistypedReadsFallBack()
    {
        // List values compare by contents and order, whatever collection built them, and an int
        // never equals a bool. A null string gives no value at all.
        Assert.Equal(ConfigValue.Of(["a", "b"]), ConfigValue.Of(new List<string> { "a", "b" }));
        Assert.NotEqual(ConfigValue.Of(["a", "b"]), ConfigValue.Of(["b", "a"]));
        Assert.NotEqual(ConfigValue.Of(1), ConfigValue.Of(true));
        Assert.Null(ConfigValue.Of((string?)null));
        IReadOnlyDictionary<string, ConfigValue> c = new Dictionary<string, ConfigValue> { ["n"] = ConfigValue.Of("5"), ["big"] = ConfigValue.Of(500) };
        // A reader that finds the wrong type returns its fallback: "5" is read as neither a number
        // nor a bool, and its list is empty. Clamped caps 500 at 96.
        Assert.Equal((7.0, "x", true, 0), (c.Num("n", 7), c.Str("big", "x"), c.Bool("n", true), c.List("n").Count));
        Assert.Equal(96, c.Clamped("big", 44, 24, 96));
    }

    [Fact]
    public void CloneIsDetached()
    {
        var w = new WidgetItem { Kind = WidgetKind.Zone };
        var copy = w.Clone();
        copy.Config["pinned"] = ConfigValue.Of(["a"]);
        copy.DisplayFrames["k"] = new Rect(0, 0, 1, 1);
        Assert.Empty(w.Config);
        Assert.Empty(w.DisplayFrames);
    }

    [Fact]
    public void PresetsCoverEveryKindAtLeastMinSizeWithTheZonesAppStateUses()
    {
        Assert.All(Enum.GetValues<WidgetKind>(), k => Assert.Contains(Presets.All, p => p.Kind == k && p.Title == k.Title()));
        Assert.All(Presets.All, p => Assert.True(p.Size.Width >= p.Kind.MinSize().Width && p.Size.Height >= p.Kind.MinSize().Height, p.Id));
        Assert.Equal(Presets.All.Count, Presets.All.Select(p => p.Id).Distinct().Count());
        Assert.Equal("unsorted", Presets.All.Single(p => p.Id == "zone.unsorted").Config.Str("mode"));
        Assert.Equal("everything", Presets.All.Single(p => p.Id == "zone.folder").Config.Str("mode"));
    }
}
