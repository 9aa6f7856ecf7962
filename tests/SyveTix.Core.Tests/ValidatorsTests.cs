/*
 * Tests the input validators: clipping strings, deciding which folder paths fit in a quoted cmd
 * argument, cleaning crypto ids and currency codes, and checking file names for a rename.
 */
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class ValidatorsTests
{
    [Fact]
    public void ClipCutsAndNullIsEmpty()
    {
        Assert.Equal("", Validators.Clip(null, 5));
        Assert.Equal("abcde", Validators.Clip("abcdef", 5));
        Assert.Equal("abc", Validators.Clip("abc", 5));
    }

    /// <summary>
    /// Double quotes, percent signs, exclamation marks and line breaks are refused, since cmd gives
    /// them meaning inside quotes.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Apps\SyveTix", true)]
    [InlineData("C:\\a\"b", false)]
    [InlineData(@"C:\%TEMP%", false)]
    [InlineData(@"C:\a!b", false)]
    [InlineData("C:\\a\nb", false)]
    public void SafeInQuotedCmdArg(string dir, bool safe) => Assert.Equal(safe, Validators.SafeInQuotedCmdArg(dir));

    /// <summary>
    /// Ids are trimmed, lowercased and spaces become dashes. Other stray characters are dropped,
    /// empty pieces skipped, and repeats removed, keeping the first position.
    /// </summary>
    [Fact]
    public void CryptoIdsAreCleanedDedupedAndOrdered() =>
        Assert.Equal(["solana", "usd-coin", "bitcoin"], Validators.CryptoIds(" Solana, USD Coin,bit&coin ,, solana"));

    [Fact]
    public void CurrencyFallsBackToUsd()
    {
        // Input is trimmed and lowercased, and btc is not accepted, so it gives usd.
        Assert.Equal("eur", Validators.Currency(" EUR "));
        Assert.Equal("usd", Validators.Currency("btc"));
    }

    /// <summary>
    /// Returns the trimmed name or null. An empty name, dots only, a colon, a control character, a
    /// trailing dot, a reserved device name with or without an extension, or the unchanged current
    /// name are refused, while console passes.
    /// </summary>
    [Theory]
    [InlineData("  new.txt ", "old.txt", "new.txt")]
    [InlineData("", "old", null)]
    [InlineData("..", "old", null)]
    [InlineData("a:b", "old", null)]
    [InlineData("a\tb", "old", null)]
    [InlineData("name.", "old", null)]
    [InlineData("com1.txt", "old", null)]
    [InlineData("LPT9", "old", null)]
    [InlineData("console", "old", "console")]
    [InlineData("old", "old", null)]
    public void ValidFileName(string raw, string current, string? expected) => Assert.Equal(expected, Validators.ValidFileName(raw, current));

    /// <summary>
    /// 256 characters is one over the 255 limit.
    /// </summary>
    [Fact]
    public void ValidFileNameRejectsOver255() => Assert.Null(Validators.ValidFileName(new string('a', 256), "old"));
}
