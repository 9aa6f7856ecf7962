using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class LayoutCodecTests
{
    [Fact]
    public void RoundTripKeepsEveryPart()
    {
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
        var s = LayoutCodec.Decode("""{"profiles":[{"widgets":[{"kind":"clock","frame":{"x":"a"}}]}]}""");
        var w = Assert.Single(s.Profiles[0].Widgets);
        Assert.Equal(new Rect(0, 0, 120, 90), w.Frame);
        LayoutCodec.Encode(s);
    }
}
