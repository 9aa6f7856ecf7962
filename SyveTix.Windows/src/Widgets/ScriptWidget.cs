/*
 * Runs the configured command through PowerShell and shows its output, repeating on a timer.
 * Nothing runs until the stored approval string equals the command text exactly, so any edit to
 * the command puts it back behind the approval prompt. Changes to the command, the approval or the
 * interval restart scheduling. Attaching also starts scheduling, and detaching stops the timer and
 * cancels the run in progress. Each finished run replaces the stored output and rebuilds the view,
 * which shows a setup hint, the approval prompt or the output depending on that state.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Panel = System.Windows.Controls.Panel;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Ui;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace SyveTix.Windows.Widgets;

/// Runs a shell command on an interval and shows its output.
/// SECURITY: a command from an imported layout is not trusted -- it only runs once
/// it has been approved exactly as it stands.
public sealed class ScriptWidget : WidgetBase
{
    private CancellationTokenSource? _cts;
    private readonly DispatcherTimer _timer = new();
    private string _output = "";
    private bool _ok = true;

    public ScriptWidget(WidgetModel m) : base(m) { _timer.Tick += (_, _) => _ = Run(); }

    protected override bool RebuildOn(string key)
    {
        // Returns true for every key; only these three also restart the timer and start a fresh
        // run.
        if (key is "command" or "approvedCommand" or "interval") Schedule();
        return true;
    }

    protected override void OnAttach() => Schedule();
    protected override void OnDetach() { _timer.Stop(); _cts?.Cancel(); }

    /// <summary>
    /// An empty command is never approved, even when the approval string is also empty.
    /// </summary>
    private bool Approved =>
        Model.Config.Str("command").Length > 0 && Model.Config.Str("approvedCommand") == Model.Config.Str("command");

    private void Schedule()
    {
        _timer.Stop();
        if (!Approved) return;
        double sec = Model.Config.Num("interval", 60);
        // Intervals under 2 seconds are raised to 2, and zero or a negative value runs once with
        // no repeat. The immediate run below happens in both cases.
        if (sec > 0) { _timer.Interval = TimeSpan.FromSeconds(Math.Max(2, sec)); _timer.Start(); }
        _ = Run();
    }

    private async Task Run()
    {
        // Runs are skipped off screen once there is output to show, but the first run still
        // happens so the view has content.
        if (!Approved || (!Model.IsVisibleOnScreen && _output.Length > 0)) return;
        // Starting a run cancels the token of any earlier run that is still waiting.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var r = await ProcessRunner.RunAsync(
            "powershell.exe",
            new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                    "-Command", Model.Config.Str("command") },
            TimeSpan.FromSeconds(15), _cts.Token);
        _output = r.Output; _ok = r.Ok;
        Rebuild();
    }

    protected override void Rebuild()
    {
        string cmd = Model.Config.Str("command");
        var dp = new DockPanel();
        var title = Title(Model.Config.Str("title", "Script"), Theme);
        DockPanel.SetDock(title, Dock.Top);
        dp.Children.Add(title);

        if (cmd.Length == 0)
        {
            dp.Children.Add(Text("Set a command in Configure…", 12, foreground: Secondary));
            Content = dp;
            return;
        }
        if (!Approved)
        {
            var gate = new StackPanel();
            gate.Children.Add(Text("This command came from an imported layout and hasn't run:", 11, foreground: Secondary)
                .Also(t => t.TextWrapping = TextWrapping.Wrap));
            gate.Children.Add(new TextBox {
                Text = cmd, IsReadOnly = true, FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Foreground(Theme),
            });
            // The approval stores the command text captured for this view, so it only matches
            // while the command stays unchanged.
            gate.Children.Add(FlatButton("Allow and Run", () => Model.Set("approvedCommand", cmd), 11));
            dp.Children.Add(gate);
            Content = dp;
            return;
        }

        string display = Model.Config.Str("display", "text");
        var tb = new TextBlock {
            Text = _output.Length == 0 ? "…" : _output,
            TextWrapping = TextWrapping.Wrap,
            FontSize = display == "big" ? 40 : Model.Config.Clamped("fontSize", 12, 8, 40),
            FontFamily = display == "mono" ? new FontFamily("Cascadia Mono, Consolas") : System.Windows.Documents.TextElement.GetFontFamily(this),
            FontWeight = display == "big" ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
        };
        if (!_ok) tb.Foreground = Brush("#FF453A");
        // "big" shrinks the text to fit but never enlarges it; the other modes scroll instead.
        dp.Children.Add(display == "big"
            ? new Viewbox { Child = tb, StretchDirection = StretchDirection.DownOnly }
            : new ScrollViewer { Content = tb, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dp.MouseLeftButtonUp += (_, _) => _ = Run(); // click to re-run now
        Content = dp;
    }
}
