namespace SyveTix.Core;

/// <summary>One widget as the layout file stores it.</summary>
public sealed class WidgetItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public WidgetKind Kind { get; set; }
    public Rect Frame { get; set; }
    public Dictionary<string, ConfigValue> Config { get; set; } = new();
    /// <summary>The frame last used on each display set, keyed by Displays' key.</summary>
    public Dictionary<string, Rect> DisplayFrames { get; set; } = new();
    public bool Hidden { get; set; }

    /// <summary>A detached copy: its dictionaries are its own. ConfigValue is immutable, so it is shared.</summary>
    public WidgetItem Clone() => new()
    {
        Id = Id,
        Kind = Kind,
        Frame = Frame,
        Config = new Dictionary<string, ConfigValue>(Config),
        DisplayFrames = new Dictionary<string, Rect>(DisplayFrames),
        Hidden = Hidden,
    };

    /// <summary>
    /// Leaves a finite frame no smaller than the kind's minimum. Encode writes Frame as it is, and
    /// widgets of inactive profiles are never re-resolved, so a NaN here would break the next save.
    /// </summary>
    public void Sanitize()
    {
        var min = Kind.MinSize();
        Frame = new Rect(
            double.IsFinite(Frame.X) ? Frame.X : 0,
            double.IsFinite(Frame.Y) ? Frame.Y : 0,
            double.IsFinite(Frame.W) && Frame.W >= min.Width ? Frame.W : min.Width,
            double.IsFinite(Frame.H) && Frame.H >= min.Height ? Frame.H : min.Height);
        foreach (var key in DisplayFrames.Where(kv => !kv.Value.IsFinite).Select(kv => kv.Key).ToList())
            DisplayFrames.Remove(key);
    }
}

/// <summary>A complete desktop layout.</summary>
public sealed class Profile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Desktop";
    public string Symbol { get; set; } = "rectangle.3.group";
    public List<WidgetItem> Widgets { get; set; } = new();
}

/// <summary>How every widget card looks unless it sets its own material.</summary>
public sealed class Theme
{
    public string Name { get; set; } = "Glass";
    /// <summary>solid, gradient, clear, glass, frosted or dark.</summary>
    public string Material { get; set; } = "glass";
    public string TintHex { get; set; } = "#1C1C1E";
    public double TintOpacity { get; set; } = 0.45;
    public string SolidHex { get; set; } = "#1E1E24";
    public string GradientA { get; set; } = "#5E5CE6";
    public string GradientB { get; set; } = "#BF5AF2";
    public string AccentHex { get; set; } = "#0A84FF";
    public double CornerRadius { get; set; } = 18;
    /// <summary>system, rounded, serif or mono.</summary>
    public string Font { get; set; } = "system";
    /// <summary>light or dark.</summary>
    public string Appearance { get; set; } = "dark";
    public bool Shadow { get; set; } = true;
    public bool Border { get; set; } = true;
    public double Opacity { get; set; } = 1.0;
    public double Padding { get; set; } = 14;

    public Theme Clone() => (Theme)MemberwiseClone();

    /// <summary>The Appearance page's swatches; the first is the default theme.</summary>
    public static readonly IReadOnlyList<Theme> Presets =
    [
        new Theme(),
        new Theme { Name = "Frost", Material = "frosted", TintHex = "#FFFFFF", TintOpacity = 0.6, Appearance = "light" },
        new Theme { Name = "Graphite", Material = "solid", SolidHex = "#1E1E24", AccentHex = "#30D158" },
        new Theme { Name = "Paper", Material = "solid", SolidHex = "#F5F5F0", AccentHex = "#FF9F0A", Appearance = "light", Shadow = false },
        new Theme { Name = "Sunset", Material = "gradient", GradientA = "#FF9F0A", GradientB = "#FF375F", AccentHex = "#FFD60A" },
        new Theme { Name = "Aurora", Material = "gradient", GradientA = "#5E5CE6", GradientB = "#64D2FF", AccentHex = "#64D2FF" },
    ];
}

/// <summary>Watch a folder and move what matches somewhere tidier.</summary>
public sealed class OrganizerRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Rule";
    public bool Enabled { get; set; } = true;
    public string SourcePath { get; set; } = "";
    public string DestinationPath { get; set; } = "";
    public FileMatch Match { get; set; } = new();
}

/// <summary>The whole layout document: theme, profiles, rules and the app's switches.</summary>
public sealed class AppSettings
{
    public Theme Theme { get; set; } = new();
    public List<Profile> Profiles { get; set; } = new();
    public Guid? ActiveProfileId { get; set; }
    public double GridSize { get; set; } = 10;
    public bool SnapToGrid { get; set; } = true;
    public bool MagneticEdges { get; set; } = true;
    public List<OrganizerRule> Rules { get; set; } = new();
    public bool HotkeysEnabled { get; set; } = true;
    public bool Onboarded { get; set; }
    /// <summary>Zones stand in for Explorer's icons while SyveTix runs.</summary>
    public bool ZonesReplaceIcons { get; set; } = true;
    public bool DoubleClickDesktop { get; set; }
    public bool HoverHandles { get; set; } = true;
    public bool RestoreIconsOnQuit { get; set; } = true;
    /// <summary>On until the Privacy switch turns it off.</summary>
    public bool AllowNetwork { get; set; } = true;
    public int MigrationVersion { get; set; }
}
