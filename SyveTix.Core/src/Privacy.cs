namespace SyveTix.Core;

/// <summary>
/// Every place the app talks to, and what it sends, written in plain language.
/// </summary>
public static class Privacy
{
    /// <summary>
    /// These are display text only. Which hosts are reachable is decided by NetClient.AllowedHosts,
    /// so a new service needs an entry in both.
    /// </summary>
    public sealed record Disclosure(string Service, string Sends, string When);

    public static readonly IReadOnlyList<Disclosure> Disclosures =
    [
        new("Open-Meteo (open-meteo.com)", "The city name you typed, and your IP address as part of any internet request", "Only while a Weather widget is on screen, every 30 minutes"),
        new("CoinGecko (coingecko.com)", "The coin names you chose, and your IP address", "Only while a Crypto widget is on screen, every 5 minutes"),
        new("Websites you add", "Whatever that website normally receives, including its cookies", "Only for Web widgets you create"),
    ];
}
