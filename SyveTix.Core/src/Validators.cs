using System.Text.RegularExpressions;

namespace SyveTix.Core;

/// <summary>Checks on text that comes from widget config, other apps or the user.</summary>
public static class Validators
{
    public static string Clip(string? s, int max) => s is null ? "" : s.Length <= max ? s : s[..max];

    /// <summary>
    /// False for text that could close the double quotes, or be expanded inside them, in a
    /// <c>cmd /d /c "..."</c> line.
    /// </summary>
    public static bool SafeInQuotedCmdArg(string s) => !s.Any(c => c is '"' or '%' or '!' || char.IsControl(c));

    /// <summary>"Bitcoin, usd coin" gives ["bitcoin", "usd-coin"]: ids fit for a query string, in the user's order.</summary>
    public static IReadOnlyList<string> CryptoIds(string raw) => raw.Split(',')
        .Select(x => new string(Regex.Replace(x.Trim().ToLowerInvariant(), @"\s+", "-")
            .Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-').ToArray()))
        .Where(x => x.Length > 0)
        .Distinct()
        .ToList();

    private static readonly string[] Currencies = ["usd", "eur", "gbp", "chf", "jpy", "cad", "aud"];

    /// <summary>One of the Crypto field's choices, else usd.</summary>
    public static string Currency(string raw)
    {
        var c = raw.Trim().ToLowerInvariant();
        return Currencies.Contains(c) ? c : "usd";
    }

    private static readonly Regex Device = new(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The trimmed name when Windows accepts it for a file or folder and it differs from
    /// <paramref name="current"/> (Directory.Move to the same name throws); else null.
    /// </summary>
    public static string? ValidFileName(string raw, string current)
    {
        var name = raw.Trim();
        if (name.Length is 0 or > 255 || name is "." or "..") return null;
        if (name.Any(c => c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*' || char.IsControl(c))) return null;
        if (name.EndsWith('.') || Device.IsMatch(name) || name == current) return null;
        return name;
    }
}
