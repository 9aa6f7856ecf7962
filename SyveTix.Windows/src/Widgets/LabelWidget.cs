/*
 * Builds the widget as one wrapping text block whose text, size, weight, alignment and optional
 * colour come from the model's config. The block is placed inside a Viewbox, so text too large for
 * the widget is scaled down to fit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Ui;

namespace SyveTix.Windows.Widgets;

/// <summary>Big freeform text that shrinks to fit the widget (Viewbox) when it is too large.</summary>
public sealed class LabelWidget : WidgetBase
{
    public LabelWidget(WidgetModel m) : base(m) { }

    protected override void Rebuild()
    {
        // The weight and align switches match exact strings only. Any other value, such as "Bold"
        // or "justify", falls back to bold and centred text.
        var tb = new TextBlock
        {
            Text = Model.Config.Str("text", "Label"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = Model.Config.Clamped("size", 40, 6, 400),
            FontWeight = Model.Config.Str("weight", "bold") switch
            {
                "light" => FontWeights.Light,
                "regular" => FontWeights.Normal,
                "black" => FontWeights.Black,
                _ => FontWeights.Bold,
            },
            TextAlignment = Model.Config.Str("align", "center") switch
            {
                "left" => TextAlignment.Left,
                "right" => TextAlignment.Right,
                _ => TextAlignment.Center,
            },
        };
        string hex = Model.Config.Str("colorHex");
        // An empty colorHex keeps the inherited foreground.
        if (hex.Length > 0) tb.Foreground = Brush(hex);
        // DownOnly lets the Viewbox shrink oversized text but never enlarge short text beyond its
        // configured font size.
        Content = new Viewbox { Child = tb, StretchDirection = StretchDirection.DownOnly };
    }
}
