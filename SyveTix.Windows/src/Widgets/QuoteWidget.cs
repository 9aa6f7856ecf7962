/*
 * Shows one quote per day, taken from the configured "quotes" list or, when that list has no
 * non-blank entries, from the built-in list. Each entry holds the text and an optional author
 * separated by '|'. A left click raises a counter that is added to the day-of-year index and
 * rebuilds, so clicks step through the pool in order and wrap at its end.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyveTix.Core;
using SyveTix.Windows.App;
using static SyveTix.Windows.Desktop.Ui;
using FontFamily = System.Windows.Media.FontFamily;

namespace SyveTix.Windows.Widgets;

/// Quote/saying of the day; click cycles to another.
public sealed class QuoteWidget : WidgetBase
{
    private static readonly string[] BuiltIn =
    {
        "We suffer more often in imagination than in reality.|Seneca",
        "The happiness of your life depends upon the quality of your thoughts.|Marcus Aurelius",
        "Well begun is half done.|Aristotle",
        "It does not matter how slowly you go as long as you do not stop.|Confucius",
        "Nothing is particularly hard if you divide it into small jobs.|Henry Ford",
        "The secret of getting ahead is getting started.|Mark Twain",
        "Simplicity is the ultimate sophistication.|Leonardo da Vinci",
        "Energy and persistence conquer all things.|Benjamin Franklin",
    };
    /// <summary>
    /// Number of clicks so far; it is never reset, so the offset carries over into later days.
    /// </summary>
    private int _extra;
    public QuoteWidget(WidgetModel m) : base(m) { MouseLeftButtonUp += (_, _) => { _extra++; Rebuild(); }; }

    protected override void Rebuild()
    {
        var user = Model.Config.List("quotes").Where(q => !string.IsNullOrWhiteSpace(q)).ToArray();
        var pool = user.Length > 0 ? user : BuiltIn;
        // Index example: on day 40 after two clicks, a pool of 8 gives (40 + 2) % 8 = 2. Splitting
        // with a count of 2 keeps any later '|' in the author part.
        string[] pick = pool[(DateTime.Today.DayOfYear + _extra) % pool.Length].Split(new[] { '|' }, 2);

        var s = new StackPanel();
        s.Children.Add(Text("❝", 20, FontWeights.Bold, Accent));
        s.Children.Add(new TextBlock
        {
            Text = pick[0], TextWrapping = TextWrapping.Wrap,
            FontSize = Model.Config.Clamped("size", 16, 10, 40),
            FontFamily = new FontFamily("Georgia"), FontWeight = FontWeights.Medium,
        });
        // Entries without a '|' get no author line.
        if (pick.Length > 1) s.Children.Add(Text("— " + pick[1], 11, FontWeights.SemiBold, Secondary));
        Content = s;
        ToolTip = "Click for another";
    }
}
