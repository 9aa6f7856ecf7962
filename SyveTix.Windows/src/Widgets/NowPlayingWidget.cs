/*
 * Shows the title, artist and app of the system's media session, taken from one shared
 * NowPlayingService, with previous, play/pause and next buttons. While attached, the widget holds
 * the service and rebuilds from scratch on each Changed event. The buttons pass command strings to
 * the service's Send.
 */
using System.Windows;
using System.Windows.Controls;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Services;
using static SyveTix.Windows.Desktop.Ui;
using Orientation = System.Windows.Controls.Orientation;

namespace SyveTix.Windows.Widgets;

/// <summary>The system's current media session: what plays, and its controls.</summary>
public sealed class NowPlayingWidget : WidgetBase
{
    /// <summary>
    /// Every instance reads the same shared service.
    /// </summary>
    private static NowPlayingService Media => NowPlayingService.Shared;

    public NowPlayingWidget(WidgetModel m) : base(m) { }
    /// <summary>
    /// Retain is paired with the subscription, and Release with the unsubscription in OnDetach.
    /// </summary>
    protected override void OnAttach() { Media.Changed += Rebuild; Media.Retain(); }
    protected override void OnDetach() { Media.Changed -= Rebuild; Media.Release(); }

    protected override void Rebuild()
    {
        // WidgetWindow draws this kind edge to edge, so the content keeps its own margin.
        var panel = new StackPanel { Margin = new Thickness(14, 10, 14, 10), VerticalAlignment = VerticalAlignment.Center };
        // The placeholder appears only when both title and artist are empty. If just one is empty,
        // the full layout shows with a blank line.
        if (Media.Title.Length == 0 && Media.Artist.Length == 0)
        {
            panel.Children.Add(Text("Nothing playing", 13, null, Secondary).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center));
            Content = panel;
            return;
        }
        panel.Children.Add(Text(Media.Title, 15, FontWeights.SemiBold).Also(t => t.TextTrimming = TextTrimming.CharacterEllipsis));
        panel.Children.Add(Text(Media.Artist, 12, null, Secondary).Also(t => t.TextTrimming = TextTrimming.CharacterEllipsis));
        panel.Children.Add(Text(Media.App, 10, null, Secondary).Also(t => { t.TextTrimming = TextTrimming.CharacterEllipsis; t.Opacity = 0.7; }));

        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        // The middle glyph reflects Playing as it was at this rebuild. It flips only when a later
        // Changed event triggers another rebuild.
        foreach (var (glyph, command) in new[] { ("⏮", "previous"), (Media.Playing ? "⏸" : "▶", "playpause"), ("⏭", "next") })
        {
            // Each loop pass has its own command variable, so each button sends its own command.
            var b = FlatButton(glyph, () => Media.Send(command), 16);
            b.Margin = new Thickness(4, 0, 4, 0);
            controls.Children.Add(b);
        }
        panel.Children.Add(controls);
        Content = panel;
    }
}
