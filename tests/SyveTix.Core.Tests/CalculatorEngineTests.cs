/*
 * Feeds key labels to CalculatorEngine one at a time through Press, then checks Display and, once,
 * Stored, covering chaining, operator replacement, the error state, the digit limit, backspace,
 * sign, percent and the decimal point.
 */
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class CalculatorEngineTests
{
    static CalculatorEngine Keys(params string[] keys)
    {
        var c = new CalculatorEngine();
        foreach (var k in keys) c.Press(k);
        return c;
    }

    /// <summary>
    /// Pressing × after 2 + 3 first works out the pending addition, so 5 shows before any second
    /// operand is typed.
    /// </summary>
    [Fact]
    public void ChainsLeftToRight() => Assert.Equal("5", Keys("2", "+", "3", "×").Display);

    /// <summary>
    /// The × pressed straight after + takes its place, so 2 × 3 gives 6 and the + is never applied.
    /// </summary>
    [Fact]
    public void SecondOperatorReplacesThePendingOne() => Assert.Equal("6", Keys("2", "+", "×", "3", "=").Display);

    [Fact]
    public void DivideByZeroIsErrorAndTheNextKeyStartsFresh()
    {
        // After Error, the next digit begins a new entry and Stored is cleared, so = only shows 2.
        var c = Keys("5", "÷", "0", "=");
        Assert.Equal("Error", c.Display);
        c.Press("2");
        c.Press("=");
        Assert.Equal("2", c.Display);
        Assert.Null(c.Stored);
    }

    [Fact]
    public void TypingStopsAtFifteenDigits() =>
        Assert.Equal("123456789012345", Keys([.. "1234567890123456".Select(ch => ch.ToString())]).Display);

    [Fact]
    public void BackspaceEditsOnlyTypedNumbers()
    {
        Assert.Equal("0", Keys("1", "2", "⌫", "⌫").Display);
        Assert.Equal("3", Keys("1", "+", "2", "=", "⌫").Display);
    }

    [Fact]
    public void SignPercentAndPoint()
    {
        Assert.Equal("-5", Keys("5", "±").Display);
        Assert.Equal("0", Keys("±").Display);
        Assert.Equal("0.5", Keys("5", "0", "%").Display);
        Assert.Equal("0.25", Keys(".", "2", ".", "5").Display);
        Assert.Equal("1.5", Keys("1", "+", ".", "5", "=").Display);
    }
}
