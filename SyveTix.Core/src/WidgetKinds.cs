/*
 * Maps WidgetKind members to and from camelCase strings by changing the case of the first letter
 * only. It also gives each kind a display title, a minimum size and a macOS-only flag. LayoutCodec
 * uses TryParse when reading a widget's kind and RawValue when writing it, so only names that
 * RawValue produces are read back.
 */
namespace SyveTix.Core;

/// <summary>
/// camelCase raw values pinned to the macOS WidgetKind JSON contract, so a
/// layout file is readable and savable across both platforms.
/// </summary>
public static class WidgetKinds
{
    public static string RawValue(this WidgetKind k)
    {
        // An undefined numeric value gives its digits here, and these pass through the lowercasing
        // unchanged.
        var s = k.ToString();
        // Only the first letter is lowered, for example SystemStats becomes "systemStats" and Gpu
        // becomes "gpu".
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    public static bool TryParse(string raw, out WidgetKind kind)
    {
        // kind is left as default on every false return.
        kind = default;
        // Names that start with an uppercase letter, such as "Clock", are rejected, and so are
        // numeric strings.
        if (string.IsNullOrEmpty(raw) || !char.IsLower(raw[0])) return false;
        // Undoes RawValue: "nowPlaying" becomes "NowPlaying", with later letters kept exactly as
        // given.
        var pascal = char.ToUpperInvariant(raw[0]) + raw[1..];
        // The case-sensitive parse needs an exact member name. IsDefined then rejects parsed
        // values that match no declared member, such as some combinations from a comma-separated
        // string.
        return Enum.TryParse(pascal, ignoreCase: false, out kind) && Enum.IsDefined(kind);
    }

    /// <summary>Library display name, matching the macOS WidgetKind.title.</summary>
    public static string Title(this WidgetKind k) => k switch
    {
        WidgetKind.Clock => "Clock",
        WidgetKind.Calendar => "Calendar",
        WidgetKind.Agenda => "Agenda",
        WidgetKind.SystemStats => "System Stats",
        WidgetKind.Weather => "Weather",
        WidgetKind.Notes => "Sticky Note",
        WidgetKind.Todo => "To-Do",
        WidgetKind.NowPlaying => "Now Playing",
        WidgetKind.Launcher => "App Zone",
        WidgetKind.Links => "Quick Links",
        WidgetKind.Web => "Web Widget",
        WidgetKind.Script => "Script Widget",
        WidgetKind.Shortcuts => "Shortcuts",
        WidgetKind.Timer => "Focus Timer",
        WidgetKind.Photo => "Photo Frame",
        WidgetKind.Label => "Text Label",
        WidgetKind.Zone => "File Zone",
        WidgetKind.Calculator => "Calculator",
        WidgetKind.Stopwatch => "Stopwatch",
        WidgetKind.Countdown => "Countdown",
        WidgetKind.Progress => "Time Progress",
        WidgetKind.Quote => "Daily Quote",
        WidgetKind.Battery => "Battery",
        WidgetKind.Reminders => "Reminders",
        WidgetKind.Crypto => "Crypto Prices",
        WidgetKind.Noise => "Ambient Sound",
        WidgetKind.Network => "Network Speed",
        WidgetKind.Gpu => "GPU",
        _ => k.ToString(),
    };

    /// <summary>Minimum canvas-unit size, matching the macOS WidgetKind.minSize.</summary>
    public static Size MinSize(this WidgetKind k) => k switch
    {
        WidgetKind.Label => new Size(80, 40),
        WidgetKind.Zone => new Size(160, 40),
        WidgetKind.Clock or WidgetKind.Timer or WidgetKind.Stopwatch
            or WidgetKind.Countdown or WidgetKind.Battery or WidgetKind.Network
            or WidgetKind.Gpu => new Size(120, 90),
        _ => new Size(150, 110),
    };

    /// <summary>Gated by the Windows port like the macOS platform gates these kinds.</summary>
    public static bool IsMacOnly(this WidgetKind k) =>
        k is WidgetKind.Agenda or WidgetKind.Shortcuts or WidgetKind.Reminders;
}
