/*
 * Tests LayoutCodec, which turns AppSettings into JSON and back. Encode writes profiles, widgets,
 * display frames, config values, rules and settings with object keys in ordinal order, so
 * re-encoding a decoded result gives the same text. Inside a JSON object, Decode is lenient:
 * missing or mistyped fields take defaults, numbers are clamped, and bad widgets, frames, config
 * entries and list items are dropped. A non-object root, an oversized input or broken JSON throws.
 */
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class LayoutCodecTests
{
    [Fact]
    public void RoundTripKeepsEveryPart()
    {
        // The widget holds one config value of each shape, a saved per-display frame and the
        // hidden flag, so the round trip covers every kind of value.
        var widget = new WidgetItem
        {
            Kind = WidgetKind.Zone,
            Frame = new Rect(10, 20, 300, 200),
            Hidden = true,
            Config = new()
            {
                ["locked"] = ConfigValue.Of(true),
                ["iconSize"] = ConfigValue.Of(44),
                ["title"] = ConfigValue.Of("Docs"),
                ["kinds"] = ConfigValue.Of(new[] { "pdfs", "images" }),
            },
        };
        widget.DisplayFrames["A@0,0,1920x1080"] = new Rect(1, 2, 300, 200);
        var profile = new Profile { Name = "Work", Symbol = "briefcase", Widgets = [widget] };
        var rule = new OrganizerRule { Name = "R", Enabled = false, SourcePath = "~/Downloads", DestinationPath = "~/X", Match = new FileMatch([FileKind.Pdfs], "txt", "inv") };
        var settings = new AppSettings { Profiles = [profile], ActiveProfileId = profile.Id, Rules = [rule], GridSize = 20, AllowNetwork = false };

        var json = LayoutCodec.Encode(settings);
        var back = LayoutCodec.Decode(json);

        // Byte-identical output after a decode shows that nothing is lost or reordered.
        Assert.Equal(json, LayoutCodec.Encode(back));
        var w = Assert.Single(Assert.Single(back.Profiles).Widgets);
        Assert.Equal(widget.Id, w.Id);
        Assert.Equal(widget.Frame, w.Frame);
        Assert.Equal(widget.DisplayFrames, w.DisplayFrames);
        Assert.Equal(widget.Config, w.Config);
        Assert.Equal(profile.Id, back.ActiveProfileId);
        Assert.Equal([FileKind.Pdfs], Assert.Single(back.Rules).Match.Kinds);
    }

    [Fact]
    public void MissingCoordinatesComeBackFinite()
    {
        // x is a string and y, w and h are missing, so the frame falls back to 0,0 at 120 by 90.
        // The Encode call afterwards must not throw.
        var s = LayoutCodec.Decode("""{"profiles":[{"widgets":[{"kind":"clock","frame":{"x":"a"}}]}]}""");
        var w = Assert.Single(s.Profiles[0].Widgets);
        Assert.Equal(new Rect(0, 0, 120, 90), w.Frame);
        LayoutCodec.Encode(s);
    }
}

public class LayoutCodecRulesTests
{
    static AppSettings D(string json) => LayoutCodec.Decode(json);
    /// <summary>
    /// Wraps one widget object in a single profile and returns the only widget that survives
    /// decoding.
    /// </summary>
    static WidgetItem W(string widget) => Assert.Single(D($$"""{"profiles":[{"widgets":[{{widget}}]}]}""").Profiles[0].Widgets);

    [Fact]
    public void MissingAndMistypedFieldsFallBack()
    {
        // Each field is checked for its JSON type. The string "12" and the number 1 are ignored, a
        // non-GUID active id becomes null, and a three-digit accent falls back to #0A84FF. A
        // six-digit tint is upper-cased, and a numeric theme name keeps the default.
        var s = D("""{"gridSize":"12","allowNetwork":1,"onboarded":true,"activeProfileID":"nope","theme":{"accentHex":"#fff","tintHex":"#a1b2c3","name":5}}""");
        var d = new AppSettings();
        Assert.Equal((d.GridSize, d.AllowNetwork, true, (Guid?)null), (s.GridSize, s.AllowNetwork, s.Onboarded, s.ActiveProfileId));
        Assert.Equal(("#0A84FF", "#A1B2C3", new Theme().Name), (s.Theme.AccentHex, s.Theme.TintHex, s.Theme.Name));
        // Unknown or wrongly cased kinds are dropped, the non-object 3 is skipped, and the missing
        // name and enabled flag become Rule and true.
        var r = Assert.Single(D("""{"rules":[{"match":{"kinds":["pdfs","nope","Images"]}}, 3]}""").Rules);
        Assert.Equal(("Rule", true), (r.Name, r.Enabled));
        Assert.Equal([FileKind.Pdfs], r.Match.Kinds);
    }

    [Fact]
    public void NumbersAreClamped()
    {
        // migrationVersion is cut to a whole number and capped at 1000, and 2.7 becomes 2. Opacity
        // rises to 0.2, corner radius falls to 60, tint opacity rises to 0, and padding falls to
        // 40. 1e400 is not a finite double, so gridSize keeps its default.
        var s = D("""{"migrationVersion":5000.7,"gridSize":1e400,"theme":{"opacity":0.05,"cornerRadius":90,"tintOpacity":-1,"padding":99}}""");
        Assert.Equal((1000, 0.2, 60.0, 0.0, 40.0), (s.MigrationVersion, s.Theme.Opacity, s.Theme.CornerRadius, s.Theme.TintOpacity, s.Theme.Padding));
        Assert.Equal(2, D("""{"migrationVersion":2.7}""").MigrationVersion);
        Assert.Equal(new AppSettings().GridSize, s.GridSize);
    }

    [Fact]
    public void UnknownKindsBadFramesAndBadConfigAreSkipped()
    {
        // Only the fourth widget survives: hologram is unknown, Clock has the wrong case, the
        // third has no frame and 7 is not an object. Its height of 10 is raised to 90 while the
        // width of 300 stays, and the string profile is dropped.
        var s = D("""{"profiles":[{"widgets":[{"kind":"hologram","frame":{}},{"kind":"Clock","frame":{}},{"kind":"clock"},{"kind":"clock","frame":{"x":1,"y":2,"w":300,"h":10}}, 7]}, "junk"]}""");
        var w = Assert.Single(Assert.Single(s.Profiles).Widgets);
        Assert.Equal(new Rect(1, 2, 300, 90), w.Frame);
        // Of the config entries only the empty array d is kept. The mixed array, null, object,
        // non-finite number and 201-character key are all rejected.
        var cfg = W("{\"kind\":\"notes\",\"frame\":{},\"config\":{\"a\":[1,\"x\"],\"b\":null,\"c\":{},\"d\":[],\"e\":1e400,\"" + new string('k', 201) + "\":true}}").Config;
        Assert.Equal(["d"], cfg.Keys);
        // Display frames follow the same rule, keeping only a complete numeric frame object.
        var df = W("""{"kind":"notes","frame":{},"displayFrames":{"a":{"x":1,"y":1,"w":200,"h":200},"b":{"x":"q"},"c":3}}""").DisplayFrames;
        Assert.Equal(["a"], df.Keys);
    }

    [Fact]
    public void SizeCapAndNonObjectRootThrow()
    {
        // An array or null root throws InvalidDataException, and so does a 7-million-character
        // string, since each € takes three UTF-8 bytes and the input is over the size cap.
        // Truncated JSON surfaces as the parser's JsonException.
        Assert.Throws<InvalidDataException>(() => D("[]"));
        Assert.Throws<InvalidDataException>(() => D("null"));
        Assert.Throws<InvalidDataException>(() => D("\"" + new string('€', 7_000_000) + "\""));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => D("{"));
    }

    [Fact]
    public void OutputKeysAreSorted()
    {
        // The config keys are inserted as z then a, so the sorted output is a real check.
        var w = new WidgetItem { Kind = WidgetKind.Clock, Frame = new Rect(0, 0, 200, 100), Config = new() { ["z"] = ConfigValue.Of(1), ["a"] = ConfigValue.Of(2) } };
        w.DisplayFrames["k"] = w.Frame;
        var json = LayoutCodec.Encode(new AppSettings { Profiles = [new Profile { Widgets = [w] }], Rules = [new OrganizerRule()] });
        AssertSorted(System.Text.Json.Nodes.JsonNode.Parse(json)!);
        // ActiveProfileId is null here, and the key is left out of the JSON instead of being
        // written as null.
        Assert.DoesNotContain("activeProfileID", json);

        // Walks the parsed tree, checking each object's keys against ordinal order and recursing
        // into nested objects and arrays.
        static void AssertSorted(System.Text.Json.Nodes.JsonNode n)
        {
            if (n is System.Text.Json.Nodes.JsonObject o)
            {
                var keys = o.Select(kv => kv.Key).ToList();
                Assert.Equal(keys.Order(StringComparer.Ordinal), keys);
                foreach (var kv in o) if (kv.Value is not null) AssertSorted(kv.Value);
            }
            else if (n is System.Text.Json.Nodes.JsonArray a)
                foreach (var item in a) if (item is not null) AssertSorted(item);
        }
    }
}
