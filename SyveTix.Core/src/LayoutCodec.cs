/*
 * Converts the layout settings between a JSON string and an AppSettings object. Decode rejects
 * oversized or non-object input by throwing, and otherwise builds each section through small
 * accessors (Arr, Str, Bool, Num, GuidOr, Hex) that return a fallback instead of failing.
 * Profiles, widgets, config values and rules that cannot be read are dropped. Encode walks the
 * same structure in reverse, writing keys in alphabetical order, uppercasing GUIDs and replacing
 * non-finite numbers.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyveTix.Core;

/// <summary>
/// Forward-compatible JSON codec for the layout document, matching the
/// macOS LayoutDocument contract: missing or mistyped fields fall back to
/// defaults, unknown fields are ignored, unknown widget kinds are skipped,
/// config values are additive typed unions (bool | number | string |
/// string[]).
/// </summary>
public static class LayoutCodec
{
    /// <summary>
    /// Upper limit in UTF-8 bytes, not characters, checked by Decode before any parsing is done.
    /// </summary>
    public const int MaxBytes = 20_000_000;

    /// <summary>
    /// Nesting deeper than 64 levels, or any JSON comment, makes JsonNode.Parse throw, so such
    /// input never reaches the field readers.
    /// </summary>
    private static readonly JsonDocumentOptions DocOptions = new()
    {
        MaxDepth = 64,
        CommentHandling = JsonCommentHandling.Disallow,
    };

    // ----- Decode -----

    public static AppSettings Decode(string json)
    {
        // Counts encoded bytes, so text using multi-byte characters reaches the limit with fewer
        // characters than 20,000,000.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes)
            throw new InvalidDataException("Layout file too large.");

        // A root that is valid JSON but not an object, such as an array or the literal null, fails
        // the cast and throws here. Malformed JSON throws from Parse itself, so Decode as a whole
        // can throw.
        var node = JsonNode.Parse(json, documentOptions: DocOptions) as JsonObject
            ?? throw new InvalidDataException("Layout must be a JSON object.");
        // A fresh instance whose property values serve as the fallbacks for the top-level scalar
        // fields read below.
        var defaults = new AppSettings();
        var s = new AppSettings();

        // A missing theme, or one that is not an object, gives a default Theme.
        s.Theme = node["theme"] is JsonObject theme ? DecodeTheme(theme) : new Theme();
        // A non-array value yields an empty list. Elements that DecodeProfile returns as null are
        // removed by OfType.
        s.Profiles = Arr(node["profiles"])
            .Select(DecodeProfile)
            .OfType<Profile>()
            .ToList();
        // No check is made that this id belongs to one of the decoded profiles. A missing or
        // unparsable value leaves it null.
        s.ActiveProfileId = GuidOr(node["activeProfileID"]);
        s.GridSize = Num(node["gridSize"], defaults.GridSize);
        s.SnapToGrid = Bool(node["snapToGrid"], defaults.SnapToGrid);
        s.MagneticEdges = Bool(node["magneticEdges"], defaults.MagneticEdges);
        s.Rules = Arr(node["rules"])
            .Select(DecodeRule)
            .OfType<OrganizerRule>()
            .ToList();
        s.HotkeysEnabled = Bool(node["hotkeysEnabled"], defaults.HotkeysEnabled);
        s.Onboarded = Bool(node["onboarded"], defaults.Onboarded);
        s.ZonesReplaceIcons = Bool(node["zonesReplaceIcons"], defaults.ZonesReplaceIcons);
        s.DoubleClickDesktop = Bool(node["doubleClickDesktop"], defaults.DoubleClickDesktop);
        s.HoverHandles = Bool(node["hoverHandles"], defaults.HoverHandles);
        s.RestoreIconsOnQuit = Bool(node["restoreIconsOnQuit"], defaults.RestoreIconsOnQuit);
        s.AllowNetwork = Bool(node["allowNetwork"], defaults.AllowNetwork);
        // The double is clamped before the cast, and the cast truncates: 3.7 becomes 3, -5 becomes
        // 0 and 1e9 becomes 1000.
        s.MigrationVersion = (int)Math.Clamp(Num(node["migrationVersion"], 0), 0, 1000);
        return s;
    }

    // ----- Encode -----

    public static string Encode(AppSettings s)
    {
        // Sorted keys make the document byte-deterministic, matching the
        // macOS sortedKeys encoder.
        var root = new JsonObject
        {
            ["activeProfileID"] = s.ActiveProfileId?.ToString().ToUpperInvariant(),
            ["allowNetwork"] = s.AllowNetwork,
            ["doubleClickDesktop"] = s.DoubleClickDesktop,
            ["gridSize"] = s.GridSize,
            ["hotkeysEnabled"] = s.HotkeysEnabled,
            ["hoverHandles"] = s.HoverHandles,
            ["magneticEdges"] = s.MagneticEdges,
            ["migrationVersion"] = s.MigrationVersion,
            ["onboarded"] = s.Onboarded,
            ["profiles"] = new JsonArray(s.Profiles.Select(EncodeProfile).ToArray()),
            ["restoreIconsOnQuit"] = s.RestoreIconsOnQuit,
            ["rules"] = new JsonArray(s.Rules.Select(EncodeRule).ToArray()),
            ["snapToGrid"] = s.SnapToGrid,
            ["theme"] = EncodeTheme(s.Theme),
            ["zonesReplaceIcons"] = s.ZonesReplaceIcons,
        };
        // A null id would otherwise be written as an explicit "activeProfileID": null. Removing
        // the key leaves it absent, which Decode reads the same way.
        if (s.ActiveProfileId is null) root.Remove("activeProfileID");
        // Sorting and indentation together fix the output text for a given settings object,
        // because no key order depends on dictionary iteration.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    // ----- Piecewise (Profile, WidgetItem, ConfigValue) -----

    private static Profile? DecodeProfile(JsonNode? n)
    {
        // Non-object entries in the profiles array are returned as null and filtered out by the
        // caller.
        if (n is not JsonObject o) return null;
        // A missing or invalid id gets a new random Guid, so such a profile has a different id on
        // every load until it is saved.
        var p = new Profile
        {
            Id = GuidOr(o["id"]) ?? Guid.NewGuid(),
            Name = Str(o["name"], "Desktop"),
            Symbol = Str(o["symbol"], "rectangle.3.group"),
        };
        // Widgets that DecodeWidget rejects are left out, while the rest of the profile is kept.
        foreach (var w in Arr(o["widgets"]))
        {
            var item = DecodeWidget(w);
            if (item is not null) p.Widgets.Add(item);
        }
        return p;
    }

    internal static WidgetItem? DecodeWidget(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        // An unknown or non-camelCase kind string drops the whole widget, as does a missing or
        // non-object frame.
        if (!WidgetKinds.TryParse(Str(o["kind"], ""), out var kind)) return null;
        if (o["frame"] is not JsonObject f) return null;

        // Missing or non-numeric frame coordinates become NaN rather than 0, before Sanitize is
        // called at the end.
        var w = new WidgetItem
        {
            Id = GuidOr(o["id"]) ?? Guid.NewGuid(),
            Kind = kind,
            Frame = new Rect(Num(f["x"], double.NaN), Num(f["y"], double.NaN), Num(f["w"], double.NaN), Num(f["h"], double.NaN)),
            Hidden = Bool(o["hidden"], false),
        };
        if (o["config"] is JsonObject cfg)
        {
            foreach (var (key, raw) in cfg)
            {
                // Config keys longer than 200 characters are skipped without error.
                if (key.Length > 200) continue;
                // Values that are not a bool, a finite number, a string or an all-string array
                // come back null and are not stored.
                var v = DecodeConfigValue(raw);
                if (v is not null) w.Config[key] = v;
            }
        }
        if (o["displayFrames"] is JsonObject df)
        {
            // Take runs before the object check, so non-object entries still use up some of the 64
            // slots.
            foreach (var (key, raw) in df.Take(64))
            {
                if (raw is not JsonObject rr) continue;
                w.DisplayFrames[key] = new Rect(Num(rr["x"], double.NaN), Num(rr["y"], double.NaN), Num(rr["w"], double.NaN), Num(rr["h"], double.NaN));
            }
        }
        // Called only once every field, config entry and display frame has been filled in.
        w.Sanitize();
        return w;
    }

    internal static ConfigValue? DecodeConfigValue(JsonNode? n)
    {
        switch (n)
        {
            case JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False:
                return ConfigValue.Of(v.GetValueKind() == JsonValueKind.True);
            case JsonValue v when v.GetValueKind() == JsonValueKind.Number:
                // A number outside the double range reads as infinity, and the entry is skipped.
                return v.TryGetValue<double>(out var d) && double.IsFinite(d) ? ConfigValue.Of(d) : null;
            case JsonValue v when v.GetValueKind() == JsonValueKind.String:
                return ConfigValue.Of(v.GetValue<string>());
            // An empty array passes All and becomes an empty list. An array holding any null or
            // non-string element is skipped.
            case JsonArray a when a.All(x => x is JsonValue jv && jv.GetValueKind() == JsonValueKind.String):
                return ConfigValue.Of(a.Select(x => x!.GetValue<string>()));
            default:
                return null; // unknown/garbage shapes are skipped
        }
    }

    /// <summary>
    /// Any type other than Bool, Number or String falls to the list arm. A NaN or infinite number
    /// is written as 0 so that the output stays valid JSON.
    /// </summary>
    private static JsonNode? EncodeConfigValue(ConfigValue v) => v.Type switch
    {
        ConfigType.Bool => JsonValue.Create(v.BoolValue),
        ConfigType.Number => double.IsFinite(v.NumberValue) ? JsonValue.Create(v.NumberValue) : JsonValue.Create(0d),
        ConfigType.String => JsonValue.Create(v.StringValue),
        _ => new JsonArray(v.ListValue.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
    };

    /// <summary>
    /// Keys are listed alphabetically at every level. Config and displayFrames entries are ordered
    /// with ordinal comparison, and display frames with non-finite values are left out.
    /// </summary>
    private static JsonObject EncodeProfile(Profile p) => new()
    {
        ["id"] = p.Id.ToString().ToUpperInvariant(),
        ["name"] = p.Name,
        ["symbol"] = p.Symbol,
        ["widgets"] = new JsonArray(p.Widgets.Select<WidgetItem, JsonNode>(w => new JsonObject
        {
            ["config"] = new JsonObject(w.Config.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => KeyValuePair.Create(kv.Key, EncodeConfigValue(kv.Value)))),
            ["displayFrames"] = new JsonObject(w.DisplayFrames
                .Where(kv => kv.Value.IsFinite)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, new JsonObject
                {
                    ["h"] = kv.Value.H, ["w"] = kv.Value.W, ["x"] = kv.Value.X, ["y"] = kv.Value.Y,
                }))),
            ["frame"] = new JsonObject
            {
                ["h"] = w.Frame.H, ["w"] = w.Frame.W, ["x"] = w.Frame.X, ["y"] = w.Frame.Y,
            },
            ["hidden"] = w.Hidden,
            ["id"] = w.Id.ToString().ToUpperInvariant(),
            ["kind"] = w.Kind.RawValue(),
        }).ToArray()),
    };

    /// <summary>
    /// Each field falls back to the matching value of a default Theme. Numeric fields are clamped
    /// to fixed ranges, so an opacity of 0.05 is read as 0.2 and a cornerRadius of 90 as 60.
    /// </summary>
    private static Theme DecodeTheme(JsonObject o)
    {
        var d = new Theme();
        return new Theme
        {
            Name = Str(o["name"], d.Name),
            Material = Str(o["material"], d.Material),
            TintHex = Hex(o["tintHex"], d.TintHex),
            TintOpacity = Math.Clamp(Num(o["tintOpacity"], d.TintOpacity), 0, 1),
            SolidHex = Hex(o["solidHex"], d.SolidHex),
            GradientA = Hex(o["gradientA"], d.GradientA),
            GradientB = Hex(o["gradientB"], d.GradientB),
            AccentHex = Hex(o["accentHex"], d.AccentHex),
            CornerRadius = Math.Clamp(Num(o["cornerRadius"], d.CornerRadius), 0, 60),
            Font = Str(o["font"], d.Font),
            Appearance = Str(o["appearance"], d.Appearance),
            Shadow = Bool(o["shadow"], d.Shadow),
            Border = Bool(o["border"], d.Border),
            Opacity = Math.Clamp(Num(o["opacity"], d.Opacity), 0.2, 1.0),
            Padding = Math.Clamp(Num(o["padding"], d.Padding), 0, 40),
        };
    }

    /// <summary>
    /// Keys are written alphabetically, in the same way as the root object in Encode.
    /// </summary>
    private static JsonObject EncodeTheme(Theme t) => new()
    {
        ["accentHex"] = t.AccentHex,
        ["appearance"] = t.Appearance,
        ["border"] = t.Border,
        ["cornerRadius"] = t.CornerRadius,
        ["font"] = t.Font,
        ["gradientA"] = t.GradientA,
        ["gradientB"] = t.GradientB,
        ["material"] = t.Material,
        ["name"] = t.Name,
        ["opacity"] = t.Opacity,
        ["padding"] = t.Padding,
        ["shadow"] = t.Shadow,
        ["solidHex"] = t.SolidHex,
        ["tintHex"] = t.TintHex,
        ["tintOpacity"] = t.TintOpacity,
    };

    /// <summary>
    /// Without a match object, m is null: kinds becomes empty, and extensions and nameContains
    /// become empty strings. An absent enabled flag counts as true.
    /// </summary>
    private static OrganizerRule? DecodeRule(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var m = o["match"] as JsonObject;
        // Kind strings that FileKinds.TryParse does not turn into a FileKind are removed by
        // OfType.
        var kinds = Arr(m?["kinds"]).Select(k => FileKinds.TryParse(Str(k, ""))).OfType<FileKind>().ToList();
        return new OrganizerRule
        {
            Id = GuidOr(o["id"]) ?? Guid.NewGuid(),
            Name = Str(o["name"], "Rule"),
            Enabled = Bool(o["enabled"], true),
            SourcePath = Str(o["sourcePath"], ""),
            DestinationPath = Str(o["destinationPath"], ""),
            Match = new FileMatch(kinds, Str(m?["extensions"], ""), Str(m?["nameContains"], "")),
        };
    }

    /// <summary>
    /// Keys are written alphabetically, with kinds written through RawValue.
    /// </summary>
    private static JsonObject EncodeRule(OrganizerRule r) => new()
    {
        ["destinationPath"] = r.DestinationPath,
        ["enabled"] = r.Enabled,
        ["id"] = r.Id.ToString().ToUpperInvariant(),
        ["match"] = new JsonObject
        {
            ["extensions"] = r.Match.Extensions,
            ["kinds"] = new JsonArray(r.Match.Kinds.Select(k => (JsonNode?)JsonValue.Create(k.RawValue())).ToArray()),
            ["nameContains"] = r.Match.NameContains,
        },
        ["name"] = r.Name,
        ["sourcePath"] = r.SourcePath,
    };

    // ----- Defensive accessors (garbage in → defaults out, never throws) -----

    private static IEnumerable<JsonNode?> Arr(JsonNode? n) =>
        n is JsonArray a ? a : Array.Empty<JsonNode?>();

    /// <summary>
    /// Only a JSON string is accepted. A number such as 5 gives the default rather than "5".
    /// </summary>
    private static string Str(JsonNode? n, string d) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : d;

    /// <summary>
    /// Only the literals true and false are read. The string "true" or the number 1 gives the
    /// default.
    /// </summary>
    private static bool Bool(JsonNode? n, bool d) =>
        n is JsonValue v
            ? v.GetValueKind() switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => d,
            }
            : d;

    /// <summary>
    /// A numeric string like "12" gives the default, as does a number too large for a double
    /// (which reads as infinity).
    /// </summary>
    private static double Num(JsonNode? n, double d) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<double>(out var x) && double.IsFinite(x) ? x : d;

    /// <summary>
    /// Any value that is not a string reaches Guid.TryParse as an empty string, which fails and
    /// gives null.
    /// </summary>
    private static Guid? GuidOr(JsonNode? n) =>
        Guid.TryParse(Str(n, ""), out var g) ? g : null;

    /// <summary>Accept only #RRGGBB, uppercased; anything else uses the default.</summary>
    private static string Hex(JsonNode? n, string d)
    {
        // When the node is not a string this returns d, and d is then returned by the check below
        // whether or not it is itself well formed.
        var s = Str(n, d);
        // Uri.IsHexDigit accepts both letter cases, so "#ff8800" becomes "#FF8800", while "ff8800"
        // and "#FFF" fall back to the default.
        return s.Length == 7 && s[0] == '#' && s.Skip(1).All(Uri.IsHexDigit) ? s.ToUpper(CultureInfo.InvariantCulture) : d;
    }
}
