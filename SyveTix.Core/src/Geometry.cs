namespace SyveTix.Core;

/// <summary>
/// A frame in canvas units. A mutable record struct: callers copy it, set X or Y on the copy,
/// and compare frames with ==.
/// </summary>
public record struct Rect(double X, double Y, double W, double H)
{
    public readonly double MaxX => X + W;
    public readonly double MaxY => Y + H;

    /// <summary>JSON can't carry NaN or infinity, and LayoutCodec leaves NaN for missing numbers.</summary>
    public readonly bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(W) && double.IsFinite(H);
}

public readonly record struct Size(double Width, double Height);
