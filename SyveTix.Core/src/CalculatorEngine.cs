using System.Globalization;

namespace SyveTix.Core;

/// <summary>
/// The four-function calculator, one display and left-to-right arithmetic. Pure, so every
/// button and every error state is a unit test. Left-to-right on purpose: it is what a
/// four-function device does.
/// </summary>
public sealed class CalculatorEngine
{
    public string Display { get; private set; } = "0";
    public double? Stored { get; private set; }
    public string? Op { get; private set; }
    /// <summary>The next digit replaces the display rather than appending.</summary>
    public bool Fresh { get; private set; } = true;

    /// <summary>The number that is actually ON THE SCREEN. Parsed, never echoed: outside
    /// a digit the display always holds a final, culture-invariant number.</summary>
    double Value => double.TryParse(Display, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    void Reset()
    {
        Display = "0";
        Stored = null;
        Op = null;
        Fresh = true;
    }

    public void Press(string k)
    {
        // Any key after an error starts from zero and is then applied, so pressing 5 shows 5.
        if (Display == "Error" && k != "C") Reset();

        switch (k)
        {
        case "0" or "1" or "2" or "3" or "4" or "5" or "6" or "7" or "8" or "9":
            // Only digits count toward the limit, not a sign or a point, and only when appending.
            if (!Fresh && Display.Count(char.IsDigit) >= MaxDigits) return;
            // A lone "0" is replaced rather than extended, and "-0" keeps its sign.
            Display = Fresh || Display == "0" ? k : Display == "-0" ? "-" + k : Display + k;
            Fresh = false;
            break;
        case ".":
            // A point pressed after an operator or a result starts a new "0." number.
            if (Fresh) { Display = "0."; Fresh = false; }
            else if (!Display.Contains('.', StringComparison.Ordinal)) Display += ".";
            break;
        case "C":
            Reset();
            break;
        case "±":
            if (Display.StartsWith('-')) Display = Display[1..];
            else if (Display != "0") Display = "-" + Display;
            break;
        case "%":
            Show(Value / 100);
            break;
        case "⌫":
            // Backspace does nothing on a result or right after an operator.
            if (Fresh) break;
            Display = Display[..^1];
            if (Display is "" or "-") Display = "0";
            break;
        case "=":
            // With nothing pending, "=" only marks the display as final.
            if (Stored is { } a && Op is { } o) Show(Apply(o, a, Value));
            Stored = null;
            Op = null;
            Fresh = true;
            break;
        case "+" or "×" or "÷" or "−":
            // Fresh means no second operand was typed. Two operators in a row only replace the
            // pending one. 2 + 3 × shows 5 and waits for the next number.
            if (Stored is { } p && Op is { } pending && !Fresh) Show(Apply(pending, p, Value));
            // Show has already cleared the chain on error, so Stored stays empty.
            if (Display == "Error") break;              // can't chain onto an error
            Stored = Value;
            Op = k;
            Fresh = true;
            break;
        }
    }

    /// <summary>
    /// Puts a result on the display, or on the error message when it cannot be one:
    /// NaN, the infinities, or a magnitude past what the screen can hold. AND clears the
    /// pending chain, because an error must not survive into the next number — pressing
    /// 2 after an error starts a calculation, it does not complete a 5-÷-0 that was never
    /// asked for.
    /// </summary>
    void Show(double v)
    {
        // At 1e15 and above the number cannot be shown in full, so it counts as an error.
        if (!double.IsFinite(v) || Math.Abs(v) >= 1e15)
        {
            Display = "Error";
            Stored = null;
            Op = null;
            Fresh = true;
            return;
        }
        // Rounding to 10 places hides binary noise: 0.1 + 0.2 shows 0.3. Zero is rewritten so that
        // -0 never prints as "-0".
        var r = Math.Round(v, 10);
        Display = (r == 0 ? 0 : r).ToString("0.##########", CultureInfo.InvariantCulture);
        Fresh = true;
    }

    /// <summary>The most digits a typed number can have, so it stays below the 1e15 that Show
    /// can display.</summary>
    public const int MaxDigits = 15;

    /// <summary>
    /// An unknown operator yields the second operand unchanged.
    /// </summary>
    public static double Apply(string o, double a, double b) => o switch
    {
        "+" => a + b,
        "−" => a - b,
        "×" => a * b,
        "÷" => a / b,                 // ÷0 → ±infinity, caught by Show
        _ => b,
    };
}
