namespace SyveTix.Core;

/// <summary>A Gallery entry: what a new widget starts as. Config is copied into the widget.</summary>
public sealed record Preset(string Id, WidgetKind Kind, string Title, string Subtitle, string Category, Size Size,
    IReadOnlyDictionary<string, ConfigValue> Config);

public static class Presets
{
    /// <summary>
    /// The Gallery groups these by Category in list order. One per widget kind, titled as the
    /// kind, plus the file zones; macOS-only kinds are listed too and shown as such.
    /// </summary>
    public static readonly IReadOnlyList<Preset> All =
    [
        Widget(WidgetKind.Clock, "The time, in digital, flip or analog style", "Time", 260, 130),
        Widget(WidgetKind.Calendar, "This month at a glance", "Time", 260, 230),
        Widget(WidgetKind.Agenda, "Upcoming events from your calendars", "Time", 300, 220),
        Widget(WidgetKind.Timer, "A focus timer with a ring", "Time", 200, 200),
        Widget(WidgetKind.Stopwatch, "Start, stop and laps", "Time", 220, 180),
        Widget(WidgetKind.Countdown, "Days, hours and minutes to a date", "Time", 260, 140),
        Widget(WidgetKind.Progress, "How far through the day, week, month and year", "Time", 260, 220),

        Widget(WidgetKind.Notes, "A plain-text sticky note", "Productivity", 260, 220),
        Widget(WidgetKind.Todo, "A checklist that saves with your layout", "Productivity", 260, 260),
        Widget(WidgetKind.Reminders, "Your reminders lists", "Productivity", 260, 240),
        Widget(WidgetKind.Launcher, "Your favourite apps, one click away", "Productivity", 320, 120),
        Widget(WidgetKind.Links, "Websites, folders and mail links", "Productivity", 260, 200),
        Widget(WidgetKind.Calculator, "A four-function calculator", "Productivity", 240, 320),
        Widget(WidgetKind.Script, "A PowerShell command's output, on a timer", "Productivity", 300, 180),
        Widget(WidgetKind.Shortcuts, "Run your Shortcuts", "Productivity", 260, 180),

        Widget(WidgetKind.SystemStats, "CPU, memory, disk and battery rings", "System", 320, 140),
        Widget(WidgetKind.Battery, "Charge and time left", "System", 160, 160),
        Widget(WidgetKind.Network, "Download and upload speed", "System", 260, 160),
        Widget(WidgetKind.Gpu, "Graphics load over time", "System", 200, 150),

        Widget(WidgetKind.Weather, "Current conditions and the week ahead", "Information", 300, 170),
        Widget(WidgetKind.Crypto, "Coin prices and 24-hour change", "Information", 280, 190),
        Widget(WidgetKind.Quote, "A saying for each day", "Information", 300, 160),

        Widget(WidgetKind.NowPlaying, "What's playing, with controls", "Media & Web", 320, 140),
        Widget(WidgetKind.Photo, "A slideshow from a folder", "Media & Web", 300, 220),
        Widget(WidgetKind.Noise, "Rain, waves or static to focus", "Media & Web", 260, 120),
        Widget(WidgetKind.Web, "Any web page, live on your desktop", "Media & Web", 400, 300),
        Widget(WidgetKind.Label, "Big text, anywhere", "Media & Web", 300, 100),

        Zone("zone.documents", WidgetKind.Zone.Title(), "Documents, PDFs, sheets and slides from your desktop", 340, 230,
            ("title", ConfigValue.Of("Documents")), ("mode", ConfigValue.Of("rules")), ("accentHex", ConfigValue.Of("#0A84FF")),
            ("kinds", ConfigValue.Of(["documents", "pdfs", "spreadsheets", "presentations"]))),
        Zone("zone.images", "Images Zone", "Images and screenshots from your desktop", 340, 200,
            ("title", ConfigValue.Of("Images & Screenshots")), ("mode", ConfigValue.Of("rules")), ("accentHex", ConfigValue.Of("#BF5AF2")),
            ("kinds", ConfigValue.Of(["images", "screenshots"]))),
        Zone("zone.unsorted", "Other Files", "Whatever no other zone claims", 340, 200,
            ("title", ConfigValue.Of("Other Files")), ("mode", ConfigValue.Of("unsorted")), ("accentHex", ConfigValue.Of("#FF9F0A"))),
        Zone("zone.folder", "Folder Zone", "A new folder on your desktop, shown whole", 340, 200,
            ("title", ConfigValue.Of("New Zone")), ("mode", ConfigValue.Of("everything")), ("accentHex", ConfigValue.Of("#30D158"))),
        Zone("zone.shelf", "Shelf", "Shortcuts to files anywhere; the files stay put", 340, 160,
            ("title", ConfigValue.Of("Shelf")), ("mode", ConfigValue.Of("shelf")), ("accentHex", ConfigValue.Of("#64D2FF"))),
    ];

    private static Preset Widget(WidgetKind kind, string subtitle, string category, double w, double h)
    {
        var min = kind.MinSize();
        return new Preset(kind.RawValue(), kind, kind.Title(), subtitle, category,
            new Size(Math.Max(w, min.Width), Math.Max(h, min.Height)), new Dictionary<string, ConfigValue>());
    }

    private static Preset Zone(string id, string title, string subtitle, double w, double h, params (string Key, ConfigValue Value)[] config) =>
        new(id, WidgetKind.Zone, title, subtitle, "File Zones", new Size(w, h), config.ToDictionary(c => c.Key, c => c.Value));
}
