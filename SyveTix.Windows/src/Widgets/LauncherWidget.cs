using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Zones;
using static SyveTix.Windows.Desktop.Ui;

namespace SyveTix.Windows.Widgets;

/// <summary>The App Zone: apps and shortcuts, started with a click. Drop .exe or .lnk files on it to add them.</summary>
public sealed class LauncherWidget : WidgetBase
{
    public LauncherWidget(WidgetModel m) : base(m)
    {
        AllowDrop = true;
        // WPF hit-tests only what is painted, so without it an empty App Zone barely takes a drop.
        Background = System.Windows.Media.Brushes.Transparent;
        DragOver += (_, e) =>
        {
            e.Effects = Apps(e.Data).Any() ? DragDropEffects.Link : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            var apps = Model.Config.List("apps").ToList();
            apps.AddRange(Apps(e.Data).Where(p => !apps.Contains(p, Paths.Comparer)).Distinct(Paths.Comparer));
            Model.Set("apps", apps);
            e.Handled = true;
        };
    }

    /// <summary>Only programs and shortcuts: other dropped files are ignored.</summary>
    private static IEnumerable<string> Apps(IDataObject data) =>
        (data.GetData(DataFormats.FileDrop) as string[] ?? [])
            .Where(p => Path.GetExtension(p).ToLowerInvariant() is ".exe" or ".lnk" && File.Exists(p));

    protected override void Rebuild()
    {
        var apps = Model.Config.List("apps");
        if (apps.Count == 0)
        {
            Content = Text("Drag apps or shortcuts here", 12, null, Secondary).Also(t =>
            { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; });
            return;
        }
        var size = Model.Config.Clamped("iconSize", 44, 24, 96);
        var labels = Model.Config.Bool("labels");
        var wrap = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        foreach (var path in apps)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var tile = new StackPanel { Margin = new Thickness(6), Width = labels ? size + 24 : size, Cursor = Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent, ToolTip = name };
            tile.Children.Add(new Image { Source = Icons.For(path, (int)size), Width = size, Height = size });
            if (labels) tile.Children.Add(Text(name, 10).Also(t => { t.TextTrimming = TextTrimming.CharacterEllipsis; t.TextAlignment = TextAlignment.Center; t.Margin = new Thickness(0, 3, 0, 0); }));
            // Through the shell, as a double-click in Explorer would; one that can't start beeps.
            tile.MouseLeftButtonUp += (_, e) => { ZoneView.Open([path]); e.Handled = true; };
            wrap.Children.Add(tile);
        }
        Content = new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
