using System.Diagnostics;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Zones;
using static SyveTix.Windows.Desktop.Ui;

namespace SyveTix.Windows.Widgets;

/// <summary>Quick Links: lines of "Name|URL". Web and mail links open; folders open in Explorer.</summary>
public sealed class LinksWidget : WidgetBase
{
    public LinksWidget(WidgetModel m) : base(m) { }

    protected override void Rebuild()
    {
        var panel = new StackPanel();
        panel.Children.Add(Title(Model.Config.Str("title", "Links"), Theme));
        var count = 0;
        foreach (var line in Model.Config.List("links"))
        {
            var parts = line.Split('|', 2);
            var target = parts[^1].Trim();
            if (target.Length == 0) continue;
            // A line with no | uses the URL as its name.
            var name = parts.Length == 2 && parts[0].Trim().Length > 0 ? parts[0].Trim() : target;
            var link = Text(name, 13, FontWeights.Medium, Accent);
            link.Cursor = Cursors.Hand;
            link.ToolTip = target;
            link.TextTrimming = TextTrimming.CharacterEllipsis;
            link.Margin = new Thickness(0, 2, 0, 2);
            link.MouseLeftButtonUp += (_, e) => { Open(target); e.Handled = true; };
            panel.Children.Add(link);
            count++;
        }
        if (count == 0) panel.Children.Add(Text("Add links in Configure…", 12, null, Secondary));
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// http, https and mailto open through the shell, and a folder opens in Explorer. Any other file
    /// is only shown selected in Explorer, so a link can never run a script or program.
    /// </summary>
    private static void Open(string target)
    {
        if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
        {
            ZoneView.Open([uri.AbsoluteUri]);
            return;
        }
        var path = uri is { IsFile: true } ? uri.LocalPath : Paths.Normalize(target);
        if (Directory.Exists(path)) ZoneView.Open([path]);
        else if (File.Exists(path))
        {
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch (System.ComponentModel.Win32Exception) { SystemSounds.Beep.Play(); }
        }
        else SystemSounds.Beep.Play();
    }
}
