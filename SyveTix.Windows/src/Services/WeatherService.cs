/*
 * Turns a city name into coordinates through Open-Meteo geocoding, then fetches current conditions
 * and up to six daily forecasts and returns them as a WeatherData record. Two static dictionaries
 * sit in front of the network: one holds coordinates per lowercased city with no expiry, the other
 * holds finished forecasts per city and unit for 20 minutes.
 */
using System.Globalization;
using System.Net.Http.Json;

namespace SyveTix.Windows.Services;

/// <summary>Open-Meteo, keyless: geocode by city name, then current conditions and a daily forecast.</summary>
public static class WeatherService
{
    /// <summary>
    /// Keyed as lowercased city plus the unit flag, e.g. "paris|True"; entries are overwritten on
    /// refresh but never removed.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, WeatherData Data)> Cache = new();

    /// <summary>
    /// Filled only after a successful lookup, so a city that was not found is asked for again on
    /// the next call.
    /// </summary>
    private static readonly Dictionary<string, (double Lat, double Lon, string Name)> Geo = new();

    public static async Task<WeatherData> Get(SyveTix.Core.NetClient net, string city, bool fahrenheit)
    {
        // City is a widget-config string reaching two URL builders: trim and clip to a sane length.
        city = Core.Validators.Clip(city.Trim(), 100);
        // Forecast cache: 20 minutes per city and unit.
        var ckey = $"{city.ToLowerInvariant()}|{fahrenheit}";
        if (Cache.TryGetValue(ckey, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromMinutes(20))
            return hit.Data;
        if (!Geo.TryGetValue(city.ToLowerInvariant(), out var where))
        {
            using var geoDoc = System.Text.Json.JsonDocument.Parse(await net.GetAsync(new Uri(
                "https://geocoding-api.open-meteo.com/v1/search?count=1&name=" + Uri.EscapeDataString(city))));
            // A missing or empty results array throws before anything is cached.
            if (!geoDoc.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0)
                throw new InvalidDataException("City not found");
            var place = results[0];
            where = (place.GetProperty("latitude").GetDouble(), place.GetProperty("longitude").GetDouble(),
                Core.Validators.Clip(place.GetProperty("name").GetString(), 80));
            Geo[city.ToLowerInvariant()] = where;
        }

        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps a decimal point in the coordinates, e.g. 48.85 rather than 48,85
        // under some locales.
        var url = "https://api.open-meteo.com/v1/forecast?latitude=" + where.Lat.ToString(inv) + "&longitude="
            + where.Lon.ToString(inv) + "&current=temperature_2m,weather_code,is_day"
            + "&daily=weather_code,temperature_2m_max,temperature_2m_min&timezone=auto&forecast_days=6"
            + "&temperature_unit=" + (fahrenheit ? "fahrenheit" : "celsius");
        using var doc = System.Text.Json.JsonDocument.Parse(await net.GetAsync(new Uri(url)));
        var cur = doc.RootElement.GetProperty("current");
        var daily = doc.RootElement.GetProperty("daily");
        var times = daily.GetProperty("time").EnumerateArray().ToList();
        var codes = daily.GetProperty("weather_code").EnumerateArray().ToList();
        var hi = daily.GetProperty("temperature_2m_max").EnumerateArray().ToList();
        var lo = daily.GetProperty("temperature_2m_min").EnumerateArray().ToList();
        // Uses the shortest of the four arrays, so uneven lengths shorten the list instead of
        // indexing past an end.
        var days = Enumerable.Range(0, Math.Min(Math.Min(times.Count, codes.Count), Math.Min(hi.Count, lo.Count)))
            .Select(i => (DateTime.Parse(times[i].GetString()!, inv), codes[i].GetInt32(), hi[i].GetDouble(), lo[i].GetDouble()))
            .ToList();
        var data = new WeatherData(where.Name,
            cur.GetProperty("temperature_2m").GetDouble(),
            cur.GetProperty("weather_code").GetInt32(),
            cur.GetProperty("is_day").GetInt32() == 1,
            days);
        // The UtcNow stamp is what the 20-minute check compares against.
        Cache[ckey] = (DateTime.UtcNow, data);
        return data;
    }
}

public sealed record WeatherData(string Place, double Temp, int Code, bool IsDay,
    IReadOnlyList<(DateTime Date, int Code, double Hi, double Lo)> Days);
