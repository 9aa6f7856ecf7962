using System.Diagnostics.CodeAnalysis;

namespace SyveTix.Core;

public enum ConfigType { Bool, Number, String, List }

/// <summary>One widget setting: bool | number | string | string[], as the layout file stores it.</summary>
public sealed class ConfigValue : IEquatable<ConfigValue>
{
    public ConfigType Type { get; }
    public bool BoolValue { get; }
    public double NumberValue { get; }
    public string StringValue { get; } = "";
    public IReadOnlyList<string> ListValue { get; } = [];

    private ConfigValue(ConfigType type, bool b = false, double n = 0, string? s = null, IReadOnlyList<string>? l = null)
    {
        Type = type;
        BoolValue = b;
        NumberValue = n;
        StringValue = s ?? "";
        ListValue = l ?? [];
    }

    public static ConfigValue Of(bool value) => new(ConfigType.Bool, b: value);
    public static ConfigValue Of(double value) => new(ConfigType.Number, n: value);

    /// <summary>Null gives null, which WidgetModel.Set reads as "remove the key".</summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ConfigValue? Of(string? value) => value is null ? null : new(ConfigType.String, s: value);

    [return: NotNullIfNotNull(nameof(value))]
    public static ConfigValue? Of(IEnumerable<string>? value) => value is null ? null : new(ConfigType.List, l: value.ToArray());

    /// <summary>Lists compare item by item, so re-setting an equal list raises nothing.</summary>
    public bool Equals(ConfigValue? other) => other is not null && Type == other.Type && Type switch
    {
        ConfigType.Bool => BoolValue == other.BoolValue,
        ConfigType.Number => NumberValue.Equals(other.NumberValue),
        ConfigType.String => StringValue == other.StringValue,
        _ => ListValue.SequenceEqual(other.ListValue),
    };

    public override bool Equals(object? obj) => Equals(obj as ConfigValue);

    public override int GetHashCode() => Type switch
    {
        ConfigType.Bool => HashCode.Combine(Type, BoolValue),
        ConfigType.Number => HashCode.Combine(Type, NumberValue),
        ConfigType.String => HashCode.Combine(Type, StringValue),
        _ => HashCode.Combine(Type, ListValue.Count),
    };
}

/// <summary>Typed reads of a widget's config. A missing key, or a value of another type, reads as the fallback.</summary>
public static class ConfigExtensions
{
    public static string Str(this IReadOnlyDictionary<string, ConfigValue> c, string key, string fallback = "") =>
        c.TryGetValue(key, out var v) && v.Type == ConfigType.String ? v.StringValue : fallback;

    public static double Num(this IReadOnlyDictionary<string, ConfigValue> c, string key, double fallback = 0) =>
        c.TryGetValue(key, out var v) && v.Type == ConfigType.Number ? v.NumberValue : fallback;

    public static bool Bool(this IReadOnlyDictionary<string, ConfigValue> c, string key, bool fallback = false) =>
        c.TryGetValue(key, out var v) && v.Type == ConfigType.Bool ? v.BoolValue : fallback;

    public static IReadOnlyList<string> List(this IReadOnlyDictionary<string, ConfigValue> c, string key) =>
        c.TryGetValue(key, out var v) && v.Type == ConfigType.List ? v.ListValue : [];

    public static double Clamped(this IReadOnlyDictionary<string, ConfigValue> c, string key, double fallback, double min, double max) =>
        Math.Clamp(c.Num(key, fallback), min, max);
}
