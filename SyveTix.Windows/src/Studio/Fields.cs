/*
 * Describes, for each widget kind, the settings its options panel offers. Field is one setting: a
 * storage key, a visible label, an editor type, and numeric bounds, a default, choice options and
 * a hint where they apply. Fields.For maps a WidgetKind to its ordered list of fields, and kinds
 * not listed get none. Keys such as "title", "style", "interval" and "iconSize" recur across kinds
 * but are scoped to each kind; within a single kind no key repeats.
 */
using SyveTix.Core;

namespace SyveTix.Windows.Studio;

/// <summary>
/// Min, Max and Default are doubles so one record covers the zoom slider (0.4 to 1.5, default 1),
/// counts up to 86400 and the countdown target whose upper bound, 4e10, lies beyond the range of
/// int. Bool fields also use Default, with 1 meaning on, as in "showDate" or "shuffle". Options
/// lists value/label pairs for Choice fields and is null otherwise. Because the parameters are
/// positional, a field that needs only a Hint repeats the defaults 0, 1000, 0 to reach it, as
/// "city" and "links" do.
/// </summary>
public sealed record Field(string Key, string Label, FieldType Type,
    (string value, string label)[]? Options = null, double Min = 0, double Max = 1000, double Default = 0,
    string? Hint = null);

/// <summary>The options panel: what a widget can be tuned with.</summary>
public static class Fields
{
    /// <summary>
    /// Each call evaluates the matching arm and builds new Field records, so callers get a fresh
    /// sequence each time. The order inside an arm is the order the panel receives. Numeric fields
    /// set their own ranges: Script's "interval" runs from 0 to 86400 with 60 as default, and its
    /// label reads 0 as manual; Photo's "interval" has a minimum of 5; Timer's "minutes" runs from
    /// 1 to 600 with a default of 25. Sliders such as "iconSize" share the 24 to 96 range with a
    /// default of 44 in both Launcher and Zone. Any WidgetKind without an arm, including values
    /// added later, falls to the discard arm and yields an empty sequence.
    /// </summary>
    public static IEnumerable<Field> For(WidgetKind k) => k switch
    {
        WidgetKind.Clock =>
        [
            new("style", "Style", FieldType.Choice,
                [("digital", "Digital"), ("flip", "Flip"), ("analog", "Analog")]),
            new("use24h", "24-hour time", FieldType.Bool),
            new("seconds", "Show seconds", FieldType.Bool),
            new("showDate", "Show date", FieldType.Bool, null, Default: 1),
            new("timezone", "Time zone (Windows id, e.g. Tokyo Standard Time; empty for local)", FieldType.Text),
            new("title", "City label", FieldType.Text),
        ],
        WidgetKind.Calendar => [new("mondayFirst", "Week starts on Monday", FieldType.Bool)],
        WidgetKind.SystemStats => [new("style", "Style", FieldType.Choice, [("rings", "Rings"), ("network", "Network")])],
        WidgetKind.Network => [new("history", "Show history graph", FieldType.Bool, null, Default: 1)],
        WidgetKind.Weather =>
        [
            new("city", "City", FieldType.Text, null, 0, 1000, 0, "Sent to Open-Meteo to look up the forecast."),
            new("fahrenheit", "Fahrenheit", FieldType.Bool),
        ],
        WidgetKind.Notes =>
        [
            new("title", "Title", FieldType.Text),
            new("fontSize", "Text size", FieldType.Slider, null, 10, 30, 14),
        ],
        WidgetKind.Todo => [new("title", "Title", FieldType.Text)],
        WidgetKind.Launcher =>
        [
            new("apps", "Apps (one path per line, .exe or .lnk)", FieldType.Lines, null, 0, 1000, 0,
                "Tip: drag apps or shortcuts onto the widget."),
            new("iconSize", "Icon size", FieldType.Slider, null, 24, 96, 44),
            new("labels", "Show names", FieldType.Bool),
        ],
        WidgetKind.Links =>
        [
            new("title", "Title", FieldType.Text),
            new("links", "Links (Name|URL, one per line)", FieldType.Lines, null, 0, 1000, 0,
                "Websites, mailto:, folders. Links to scripts or programs are shown in Explorer instead of run."),
        ],
        WidgetKind.Web =>
        [
            new("url", "Address (http or https)", FieldType.Text),
            new("zoom", "Zoom", FieldType.Slider, null, 0.4, 1.5, 1), new("css", "Custom CSS", FieldType.Lines, null, 0, 1000, 0,
                "Hide parts of the page, e.g. header, nav { display:none !important }"),
        ],
        WidgetKind.Script =>
        [
            new("title", "Title", FieldType.Text),
            new("command", "PowerShell command", FieldType.Command),
            new("interval", "Run every (seconds, 0 = manually)", FieldType.Number, null, 0, 86400, 60),
            new("display", "Display", FieldType.Choice, [("text", "Text"), ("mono", "Monospaced"), ("big", "Big number")]),
        ],
        WidgetKind.Timer =>
        [
            new("title", "Label", FieldType.Text),
            new("minutes", "Length (minutes)", FieldType.Number, null, 1, 600, 25),
        ],
        WidgetKind.Photo =>
        [
            new("folder", "Folder", FieldType.Folder),
            new("interval", "Change every (seconds)", FieldType.Number, null, 5, 86400, 60),
            new("shuffle", "Shuffle", FieldType.Bool, null, Default: 1),
            new("fit", "Fit whole photo", FieldType.Bool),
        ],
        WidgetKind.Label =>
        [
            new("text", "Text", FieldType.Text),
            new("size", "Size", FieldType.Slider, null, 10, 160, 40),
            new("weight", "Weight", FieldType.Choice,
                [("bold", "Bold"), ("light", "Light"), ("regular", "Regular"), ("black", "Black")]),
            new("align", "Alignment", FieldType.Choice, [("center", "Center"), ("left", "Left"), ("right", "Right")]),
            new("colorHex", "Color (#RRGGBB, empty for theme)", FieldType.Text),
        ],
        WidgetKind.Zone =>
        [
            new("title", "Title", FieldType.Text),
            new("accentHex", "Color (#RRGGBB)", FieldType.Text),
            new("source", "Shows folder", FieldType.Folder),
            new("mode", "What it holds", FieldType.Choice, [
                ("rules", "Smart: matching files plus any you drag in"),
                ("unsorted", "Other Files: whatever no zone claims"),
                ("everything", "Whole folder"),
                ("shelf", "Shelf: shortcuts, files stay put")]),
            new("kinds", "Match files that are", FieldType.Kinds),
            new("extensions", "Extra extensions (comma separated)", FieldType.Text),
            new("nameContains", "Name contains", FieldType.Text),
            new("iconSize", "Icon size", FieldType.Slider, null, 24, 96, 44),
            new("spacing", "Icon spacing", FieldType.Slider, null, 0, 24, 4),
            new("hideExtensions", "Hide file extensions", FieldType.Bool),
            new("typeTabs", "Type tabs", FieldType.Bool),
            new("autoCollapse", "Roll up when not hovered", FieldType.Bool),
        ],
        WidgetKind.Countdown =>
        [
            new("title", "Title", FieldType.Text),
            new("target", "Target (Unix time, seconds)", FieldType.Number, null, 0, 4e10, 0,
                "Tip: 1798761600 is 1 January 2027."),
        ],
        WidgetKind.Quote =>
        [
            new("quotes", "Your quotes (one per line, author after |)", FieldType.Lines),
            new("size", "Text size", FieldType.Slider, null, 11, 30, 16),
        ],
        WidgetKind.Crypto =>
        [
            new("title", "Title", FieldType.Text),
            new("coins", "Coins (CoinGecko names, comma separated)", FieldType.Text),
            new("currency", "Currency", FieldType.Choice,
                [("usd", "USD"), ("eur", "EUR"), ("gbp", "GBP"), ("chf", "CHF"), ("jpy", "JPY"), ("cad", "CAD"), ("aud", "AUD")]),
        ],
        _ => [],
    };
}
