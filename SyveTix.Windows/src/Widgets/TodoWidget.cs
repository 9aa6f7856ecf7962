/*
 * Keeps a checklist in two config string lists, "items" and "done". Each change writes a whole new
 * list through Model.Set. Pressing Enter in the entry box appends the trimmed text to "items".
 * Every row's remove and check handlers find their entry by its index within its own list at the
 * time the row was drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Ui;

namespace SyveTix.Windows.Widgets;

/// <summary>
/// A checklist. Open items live in the config list "items" and finished ones in "done", so they
/// save with the layout, travel with Duplicate and Export, and go with Erase All.
/// </summary>
public sealed class TodoWidget : WidgetBase
{
    /// <summary>Kept across rebuilds so typing and focus survive adding an item.</summary>
    private readonly TextBox _entry = new() { MaxLength = 500, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(4, 2, 4, 2) };

    public TodoWidget(WidgetModel m) : base(m)
    {
        // Only Enter is acted on. It is marked handled even when the text is blank, and blank or
        // whitespace-only input adds nothing.
        _entry.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var text = _entry.Text.Trim();
            if (text.Length == 0) return;
            _entry.Text = "";
            // Duplicates are allowed. The same text can appear more than once.
            Model.Set("items", Model.Config.List("items").Append(text));
            // Focus is queued on the dispatcher rather than set directly, so it happens after the
            // current key handling finishes.
            Dispatcher.InvokeAsync(() => _entry.Focus());
        };
    }

    protected override void Rebuild()
    {
        var dock = new DockPanel();
        var title = Title(Model.Config.Str("title", "To-Do"), Theme);
        DockPanel.SetDock(title, Dock.Top);
        dock.Children.Add(title);
        // A WPF element can have only one logical parent, so the reused box is taken out of the
        // previous dock before it is added to the new one.
        if (_entry.Parent is Panel old) old.Children.Remove(_entry);
        _entry.Background = Brush("#808080", 0.15);
        _entry.Foreground = Ui.Foreground(Theme);
        _entry.BorderThickness = new Thickness(0);
        DockPanel.SetDock(_entry, Dock.Bottom);
        dock.Children.Add(_entry);

        var list = new StackPanel();
        var open = Model.Config.List("items");
        var done = Model.Config.List("done");
        // Indexes count within each list separately, matching the index that Without removes from.
        for (var i = 0; i < open.Count; i++) list.Children.Add(Row(open[i], i, false));
        for (var i = 0; i < done.Count; i++) list.Children.Add(Row(done[i], i, true));
        if (open.Count + done.Count == 0) list.Children.Add(Text("Type below and press Enter", 11, null, Secondary));
        dock.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = dock;
    }

    /// <summary>Checking moves an item from "items" to the end of "done"; unchecking moves it back.</summary>
    private FrameworkElement Row(string text, int index, bool isDone)
    {
        var (from, to) = isDone ? ("done", "items") : ("items", "done");
        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
        // Removes only the entry at this row's index in its own list. The text is discarded, not
        // moved.
        var remove = FlatButton("✕", () => Model.Set(from, Without(from, index)), 9);
        remove.Background = System.Windows.Media.Brushes.Transparent;
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        var check = new CheckBox { IsChecked = isDone, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        check.Click += (_, _) =>
        {
            // Example: with items [a, b, c], checking b (index 1) appends b to "done" and leaves
            // items as [a, c].
            var rest = Without(from, index);
            Model.Set(to, Model.Config.List(to).Append(text));
            Model.Set(from, rest);
        };
        DockPanel.SetDock(check, Dock.Left);
        row.Children.Add(check);
        var label = Text(text, 12, null, isDone ? Secondary : null);
        label.TextWrapping = TextWrapping.Wrap;
        label.VerticalAlignment = VerticalAlignment.Center;
        if (isDone) label.TextDecorations = TextDecorations.Strikethrough;
        row.Children.Add(label);
        return row;
    }

    private List<string> Without(string key, int index)
    {
        var list = Model.Config.List(key).ToList();
        // An index past the end leaves the list unchanged instead of throwing. That can happen if
        // the list has shrunk since the row was drawn.
        if (index < list.Count) list.RemoveAt(index);
        return list;
    }
}
