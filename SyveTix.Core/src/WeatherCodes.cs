/*
 * Turns a WMO weather code into a short label or an emoji; codes outside the listed ranges become
 * a dash as text and a cloud as emoji.
 */
namespace SyveTix.Core;

/// <summary>WMO weather interpretation codes (the 0–99 table Open-Meteo returns).</summary>
public static class WeatherCodes
{
    public static string Describe(int code) => code switch
    {
        0 => "Clear",
        1 => "Mostly Clear",
        2 => "Partly Cloudy",
        3 => "Overcast",
        45 or 48 => "Fog",
        >= 51 and <= 57 => "Drizzle",
        >= 61 and <= 67 => "Rain",
        >= 71 and <= 77 => "Snow",
        >= 80 and <= 82 => "Showers",
        85 or 86 => "Snow Showers",
        >= 95 and <= 99 => "Thunderstorm",
        _ => "—",
    };

    /// <summary>
    /// Only codes 0 to 2 change with day, which defaults to true.
    /// </summary>
    public static string Emoji(int code, bool day = true) => code switch
    {
        0 => day ? "☀️" : "🌙",
        1 or 2 => day ? "⛅" : "☁️",
        3 => "☁️",
        45 or 48 => "🌫️",
        >= 51 and <= 67 => "🌧️",
        >= 71 and <= 77 => "🌨️",
        >= 80 and <= 82 => "🌧️",
        85 or 86 => "🌨️",
        >= 95 and <= 99 => "⛈️",
        _ => "☁️",
    };
}
