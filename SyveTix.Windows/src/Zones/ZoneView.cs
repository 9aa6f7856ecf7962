/*
 * Shows one zone widget's files and keeps them in step with its folder and settings. Attach
 * subscribes to a folder watcher; each change runs Recompute, which gathers entries for the
 * current mode, builds the tab kinds, filters by tab and search, sorts, prunes the selection and
 * calls Render. Render throws away and rebuilds the whole visual tree from the shared fields.
 * Handlers for clicks, keys, drops and menus change those fields or write settings through the
 * model, then re-render. Drops and pastes go through Accept, which moves files into the source
 * folder, pins them by name and reloads the watcher.
 */
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Media;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Services;
using SyveTix.Windows.Studio;

namespace SyveTix.Windows.Zones;

/// <summary>
/// A zone widget. Renders a <see cref="ZoneSpec"/>'s files — icon grid, or a detailed
/// list in list mode — with the usual file behaviors: click, ctrl/shift-click, arrow-key
/// navigation, double-click or Enter to open, F2 rename, drag out, drop in, and an options
/// menu in the header. Roll-up, tabs, search, item sizing, drag-reorder, and a full
/// right-click menu round it out.
/// </summary>
public sealed class ZoneView : ContentControl
{
    /// <summary>
    /// Every setting here is read from this model's Config and written back with Set; config
    /// changes come back through its ConfigChanged event.
    /// </summary>
    private readonly WidgetModel _model;
    /// <summary>
    /// The filtered, sorted list that is on screen. Click, Step and OnKey index into it, so its
    /// order is the display order.
    /// </summary>
    private List<FileEntry> _files = [];
    /// <summary>
    /// Full paths compared with Paths.Comparer. Recompute narrows it to the visible files, so a
    /// file hidden by a tab or search is also deselected.
    /// </summary>
    private readonly HashSet<string> _selection = new(Paths.Comparer);
    private FolderWatcher? _watcher;
    private FileKind? _tab;                 // type tab; null = All
    private string _search = "";
    /// <summary>
    /// Whether the filter box is shown; _search holds its text, and hiding the box clears that
    /// text.
    /// </summary>
    private bool _searching;
    /// <summary>
    /// True only while a rolled-up auto-collapse zone is opened by the pointer; the stored
    /// "collapsed" flag stays true the whole time.
    /// </summary>
    private bool _hoverExpanded;
    /// <summary>
    /// Kinds that get a tab button. It is empty when "typeTabs" is off, and an empty list hides the
    /// tab row.
    /// </summary>
    private List<FileKind> _kindsPresent = [];

    /// <summary>
    /// Read on each use, so a theme change shows at the next render.
    /// </summary>
    private static Theme Theme => AppState.Current.Settings.Theme;

    public ZoneView(WidgetModel model)
    {
        _model = model;
        // Focusable so OnKey receives keys; the handlers for tiles and empty space call Focus
        // after a click.
        Focusable = true;
        AllowDrop = true;
        // A drop on the background passes no target name, so Accept appends the files instead of
        // placing them.
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) Accept(paths, null);
            e.Handled = true;
        };
        DragOver += (_, e) =>
        {
            // Only file drops are accepted, and they are offered as a move.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        KeyDown += OnKey;
        MouseEnter += (_, _) =>
        {
            // Expands the frame without writing "collapsed", so MouseLeave can roll the zone back
            // up.
            if (AutoCollapse && Collapsed) { _hoverExpanded = true; SetHeight(expanded: true); Render(); }
        };
        MouseLeave += (_, _) =>
        {
            if (_hoverExpanded) { _hoverExpanded = false; SetHeight(expanded: false); Render(); }
        };
        // Changing source or mode needs a different watcher (or none), so those keys re-attach;
        // any other key only filters and sorts again.
        Action<string> onConfig = key =>
        {
            if (key is "source" or "mode") { Detach(); Attach(); }
            Recompute();
        };
        // Recompute is always queued on this view's dispatcher, whatever thread raises the event.
        // Both events are followed only while loaded, so an unloaded view, such as a closed
        // mirror's, is neither kept alive nor recomputed.
        Loaded += (_, _) => { AppState.Current.ZonesDidChange += OnZonesChanged; model.ConfigChanged += onConfig; Attach(); Render(); };
        // Unsubscribes from exactly what Loaded subscribed, and drops the watcher.
        Unloaded += (_, _) => { AppState.Current.ZonesDidChange -= OnZonesChanged; model.ConfigChanged -= onConfig; Detach(); };
    }

    private void OnZonesChanged() => Dispatcher.InvokeAsync(Recompute);

    // MARK: Pipeline

    private string Mode => _model.Config.Str("mode", "rules");
    /// <summary>
    /// Defaults to the desktop and is normalized, because Accept and Rename compare it to other
    /// paths with Paths.Same.
    /// </summary>
    private string Source => Paths.Normalize(_model.Config.Str("source", Paths.Desktop));
    private bool Collapsed => _model.Config.Bool("collapsed");
    private bool AutoCollapse => _model.Config.Bool("autoCollapse");
    private Brush AccentBrush => Ui.Brush(_model.Config.Str("accentHex", Theme.AccentHex));

    /// <summary>
    /// Reference modes, as judged by ZoneResolver.IsReference, get no watcher. Every other mode
    /// follows its source folder and recomputes on each change. It is called on load and after
    /// Detach when source or mode changes.
    /// </summary>
    private void Attach()
    {
        if (ZoneResolver.IsReference(Mode)) { Recompute(); return; }
        _watcher = FolderWatcher.For(Source);
        _watcher.Changed += Recompute;
        Recompute();
    }

    /// <summary>
    /// Only unhooks this view's handler and forgets the watcher, so a later Attach starts fresh.
    /// </summary>
    private void Detach()
    {
        if (_watcher is not null) _watcher.Changed -= Recompute;
        _watcher = null;
    }

    private void Recompute()
    {
        // Tag mode lists nothing. Shelf mode builds entries from the stored full paths, and OfType
        // drops null results. Other modes ask ZoneResolver with this zone's spec, the watcher's
        // entries (empty when there is no watcher) and every zone's spec.
        IEnumerable<FileEntry> all = Mode switch
        {
            "tag" => [],
            "shelf" => _model.Config.List("items").Select(FileEntry.From)
                .OfType<FileEntry>(),
            _ => ZoneResolver.Files(ZoneSpec.From(_model.Snapshot(), Paths.Desktop),
                _watcher?.Entries ?? [], AppState.Current.ZoneSpecs()),
        };
        var files = all.ToList();

        // Kinds are taken from the list before tab and search filters, so the tab row stays the
        // same while a search narrows the files.
        var kinds = _model.Config.Bool("typeTabs")
            ? files.Select(FileKinds.Primary).OfType<FileKind>().Distinct()
                .OrderBy(k => k).ToList()
            : [];
        // If the chosen kind no longer exists, the view falls back to All, so it is never stuck on
        // a tab that has no button.
        if (_tab is { } t && !kinds.Contains(t)) _tab = null;
        if (_tab is { } tab)
            files = files.Where(f => FileKinds.Primary(f) == tab).ToList();
        // Search is a case-insensitive substring match on the name, applied after the tab filter.
        if (_search.Length > 0)
            files = files.Where(f => f.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)).ToList();

        Sort(files);

        _kindsPresent = kinds;
        _files = files;
        // For example, with a.txt and b.txt selected and a search that leaves only b.txt, a.txt is
        // deselected.
        _selection.IntersectWith(files.Select(f => f.Path));
        Render();
    }

    /// <summary>
    /// Sorts the list in place by the "sort" setting; unknown values fall to the name order.
    /// </summary>
    private void Sort(List<FileEntry> list)
    {
        // The base order: folders first when "foldersFirst" is on (its default), then names
        // compared case-insensitively in the current culture.
        int FolderOrder(FileEntry a, FileEntry b)
        {
            if (_model.Config.Bool("foldersFirst", true) && a.IsDirectory != b.IsDirectory)
                return a.IsDirectory ? -1 : 1;
            return StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
        }
        switch (_model.Config.Str("sort", "name"))
        {
            // Date and size put the newest and the largest first and have no tiebreak.
            case "date": list.Sort((a, b) => b.Modified.CompareTo(a.Modified)); break;
            case "kind": list.Sort((a, b) =>
            {
                // Kind sorts by extension ordinally, then by the base order.
                var c = string.CompareOrdinal(a.Ext, b.Ext);
                return c != 0 ? c : FolderOrder(a, b);
            }); break;
            case "size": list.Sort((a, b) => b.Size.CompareTo(a.Size)); break;
            case "custom":
                // Maps each name in the stored "order" to its first index; GroupBy collapses
                // duplicate names to that first index. Listed files come first in stored order,
                // and unlisted ones follow in the base order. With order [b, a] and files a, b, c
                // the result is b, a, c.
                var order = _model.Config.List("order").Select((n, i) => (n, i))
                    .GroupBy(x => x.n, Paths.NameComparer).ToDictionary(g => g.Key, g => g.First().i, Paths.NameComparer);
                list.Sort((a, b) => order.TryGetValue(a.Name, out var ia)
                    ? (order.TryGetValue(b.Name, out var ib) ? ia.CompareTo(ib) : -1)
                    : (order.ContainsKey(b.Name) ? 1 : FolderOrder(a, b)));
                break;
            default: list.Sort(FolderOrder); break;
        }
    }

    /// Add dropped paths: a shelf stores them in place; other zones move them in and pin
    /// them (`everything` pins nothing). If the drop was on a tile, the new names land right
    /// before it.
    private void Accept(IEnumerable<string> paths, string? beforeName)
    {
        // Paths that no longer exist are dropped quietly; if none remain, nothing changes.
        var incoming = paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (incoming.Count == 0) return;

        if (Mode == "shelf")
        {
            // A shelf stores full paths and skips ones it already has. Each insert looks for the
            // target again, so several dropped items keep their order: p1 goes at index k and
            // pushes the target to k+1, then p2 goes at k+1.
            var items = _model.Config.List("items").ToList();
            foreach (var p in incoming.Where(p => !items.Contains(p, Paths.Comparer)))
            {
                var at = beforeName is null ? -1 : items.FindIndex(i => Paths.NameComparer.Equals(Path.GetFileName(i), beforeName));
                if (at >= 0) items.Insert(at, p); else items.Add(p);
            }
            _model.Set("items", items);
            // A drop on a tile shows every dropped item right before it, on the shelf already or not.
            if (beforeName is not null) PlaceBefore(incoming.Select(p => Path.GetFileName(p)).ToList(), beforeName);
            return;
        }

        var stored = new List<string>();
        foreach (var p in incoming)
        {
            // Dropping the source folder onto itself is skipped. Files already in the folder are
            // only recorded by name; the rest are moved or copied in, and a failure beeps and
            // skips that file.
            if (Paths.Same(p, Source)) continue;
            if (Paths.Same(Path.GetDirectoryName(p) ?? "", Source)) { stored.Add(Path.GetFileName(p)); continue; }
            try { stored.Add(Path.GetFileName(FileOps.MoveOrCopy(p, Source))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SystemSounds.Beep.Play(); }
        }
        if (stored.Count == 0) return;

        if (Mode != "everything") // "everything" governs an existing folder — nothing to pin.
        {
            // Pins are names within a source folder. Any other zone on the same folder gives up
            // the dropped names, so only this zone pins those files.
            foreach (var w in AppState.Current.Widgets.Where(w =>
                         w.Kind == WidgetKind.Zone && w.Id != _model.Id &&
                         Paths.Same(w.Config.Str("source", Paths.Desktop), Source)))
            {
                var otherPins = w.Config.List("pinned");
                if (otherPins.Any(n => stored.Contains(n, Paths.NameComparer)))
                    w.Set("pinned", otherPins.Where(n => !stored.Contains(n, Paths.NameComparer)));
            }
            // Adds the names to this zone's pins with no duplicates.
            var pinned = _model.Config.List("pinned").ToList();
            pinned.AddRange(stored.Where(n => !pinned.Contains(n, Paths.NameComparer)));
            _model.Set("pinned", pinned);
        }
        // After placing the files, the new files become the selection by their full paths, and the
        // watcher reload brings them into view.
        if (beforeName is not null) PlaceBefore(stored, beforeName);
        _selection.Clear();
        foreach (var n in stored) _selection.Add(Path.Join(Source, n));
        _watcher?.Reload();
    }

    /// <summary>
    /// Rewrites "order" from the current display order: the given names are taken out and put back
    /// before the target, or at the end if the target isn't shown. Shown [a, b, c] with [x] before
    /// b gives [a, x, b, c]. Sort switches to custom so this order is used.
    /// </summary>
    private void PlaceBefore(List<string> stored, string beforeName)
    {
        var names = _files.Select(f => f.Name).Where(n => !stored.Contains(n, Paths.NameComparer)).ToList();
        var at = names.FindIndex(n => Paths.NameComparer.Equals(n, beforeName));
        names.InsertRange(at < 0 ? names.Count : at, stored);
        _model.Set("order", names);
        _model.Set("sort", "custom");
    }

    private void DropOnItem(FileEntry target, string[] paths)
    {
        // A tile dropped on itself does nothing. A folder tile (outside shelf mode) takes the
        // files in, skipping ones already inside it; any other tile is treated as a drop placed
        // before it.
        var fresh = paths.Where(p => !Paths.Same(p, target.Path)).ToArray();
        if (fresh.Length == 0) return;
        if (target.IsDirectory && Mode != "shelf")
        {
            foreach (var p in fresh.Where(p => !Paths.Same(Path.GetDirectoryName(p) ?? "", target.Path)))
                try { FileOps.MoveOrCopy(p, target.Path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SystemSounds.Beep.Play(); }
            _watcher?.Reload();
        }
        else Accept(fresh, target.Name);
    }

    // MARK: Rendering

    private void Render()
    {
        // Rebuilt in full on each call. The header is always present; search, tabs and body appear
        // only when expanded or hover-expanded.
        var dock = new DockPanel();
        var header = Header();
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        if (!Collapsed || _hoverExpanded)
        {
            if (_searching)
            {
                // Each keystroke calls Recompute, whose Render builds a replacement box. The focus
                // and caret step queued below for every new box lets typing go on at the end of
                // the text; Escape hides the box and clears the search.
                var box = new TextBox { Text = _search, Margin = new Thickness(10, 6, 10, 0), Padding = new Thickness(4, 2, 4, 2), MaxLength = 200 };
                box.TextChanged += (_, _) => { _search = box.Text; Recompute(); box.Focus(); };
                box.KeyDown += (_, e) => { if (e.Key == Key.Escape) { _searching = false; _search = ""; Recompute(); } };
                DockPanel.SetDock(box, Dock.Top);
                dock.Children.Add(box);
                Dispatcher.InvokeAsync(() => { box.Focus(); box.CaretIndex = box.Text.Length; });
            }
            if (_kindsPresent.Count > 0)
            {
                var tabs = Tabs();
                DockPanel.SetDock(tabs, Dock.Top);
                dock.Children.Add(tabs);
            }
            dock.Children.Add(Body());
        }
        Content = dock;
    }

    private FrameworkElement Header()
    {
        var accent = _model.Config.Str("accentHex", Theme.AccentHex);
        Button Icon(string glyph, string tip, Action a)
        {
            var b = new Button
            {
                Content = glyph, ToolTip = tip, Width = 24, Height = 22, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Foreground = Ui.Secondary(Theme),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            };
            AutomationProperties.SetName(b, tip); b.Click += (_, _) => a();
            return b;
        }
        // Uses the same height that SetHeight gives a rolled-up frame, so a collapsed zone shows
        // exactly this bar.
        var bar = new DockPanel { Height = HeaderHeight, Margin = new Thickness(12, 0, 8, 0), Background = Brushes.Transparent };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(Icon("\uE721", "Filter files", () => { _searching = !_searching; if (!_searching) _search = ""; Recompute(); }));
        // The icon's own action is empty. A separate click handler builds a fresh menu each time,
        // so its checks match the current config, and opens it at the button.
        var more = Icon("\uE712", "Zone options", () => { });
        more.Click += (_, _) => { var m = ZoneMenu(); m.PlacementTarget = more; m.IsOpen = true; };
        buttons.Children.Add(more);
        // The glyph and tooltip follow the current collapsed state, which is read again at each
        // render.
        buttons.Children.Add(Icon(Collapsed ? "\uE70D" : "\uE70E", Collapsed ? "Expand zone" : "Roll up zone", ToggleCollapse));
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);

        var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };
        title.Children.Add(new Border
        {
            Width = 4, Height = 16, CornerRadius = new CornerRadius(2),
            Background = AccentBrush, Margin = new Thickness(0, 0, 8, 0),
        });
        title.Children.Add(Ui.Text(_model.Config.Str("title", "Zone"), 13, FontWeights.SemiBold));
        // The badge counts the files left after the tab and search filters.
        title.Children.Add(new Border
        {
            Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(6, 0, 6, 1), CornerRadius = new CornerRadius(8),
            Background = Ui.Brush(accent, 0.22),
            Child = new TextBlock { Text = _files.Count.ToString(CultureInfo.CurrentCulture), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = AccentBrush },
        });
        bar.Children.Add(title);

        // Double-click the title bar to roll up; drag to move.
        bar.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click rolls the zone up or down; a single press starts a move only when the
            // host window is a WidgetWindow. The "locked" setting sets only the cursor here.
            if (e.ClickCount == 2) { ToggleCollapse(); return; }
            if (Window.GetWindow(this) is WidgetWindow ww) ww.BeginMove();
        };
        bar.Cursor = _model.Config.Bool("locked") ? Cursors.Arrow : Cursors.SizeAll;
        return bar;
    }

    /// <summary>
    /// One "All" tab with a null kind, then one per kind present. The active tab is filled with the
    /// accent, and a click sets _tab and recomputes.
    /// </summary>
    private FrameworkElement Tabs()
    {
        var row = new WrapPanel { Margin = new Thickness(10, 5, 10, 0) };
        Button Tab(FileKind? k, string label)
        {
            var on = _tab == k;
            var b = new Button
            {
                Content = label, FontSize = 10, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 4, 4),
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                Background = on ? AccentBrush : Ui.Brush("#808080", 0.18),
                Foreground = on ? Brushes.White : Ui.Foreground(Theme),
            };
            b.Click += (_, _) => { _tab = k; Recompute(); };
            row.Children.Add(b);
            return b;
        }
        Tab(null, "All");
        foreach (var k in _kindsPresent) Tab(k, FileKinds.Title(k));
        return row;
    }

    private FrameworkElement Body()
    {
        if (_files.Count == 0)
        {
            // A search with no hits gets "No matches" before any mode-specific hint.
            var empty = _search.Length > 0 ? "No matches" : Mode switch
            {
                "shelf" => "Drop files to keep them handy.\nThey stay where they are.",
                "tag" => "Tag zones use macOS Finder tags.\nThey work in SyveTix for Mac.",
                "unsorted" => "Files that no other zone claims show up here",
                _ => "Drag files here",
            };
            return new TextBlock
            {
                Text = empty, TextAlignment = TextAlignment.Center, Foreground = Ui.Secondary(Theme),
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12),
            };
        }
        var list = _model.Config.Str("view", "grid") == "list";
        // Icon size and spacing are read through Clamped with defaults of 44 and 4 and bounds of
        // 16–128 and 0–40.
        var icon = _model.Config.Clamped("iconSize", 44, 16, 128);
        var spacing = _model.Config.Clamped("spacing", 4, 0, 40);

        Panel panel = list ? new StackPanel() : new WrapPanel();
        foreach (var f in _files) panel.Children.Add(Item(f, list, icon, spacing));

        var scroll = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6),
            Focusable = false,
        };
        // Every render builds a fresh ScrollViewer, so the offset is carried over; otherwise a
        // click would jump the view to the top and a double-click's second press open another file.
        scroll.ScrollToVerticalOffset(_scrollOffset);
        scroll.ScrollChanged += (_, e) => _scrollOffset = e.VerticalOffset;
        // Tile handlers mark their presses handled, so only a press on empty space clears the
        // selection here; Focus keeps the keyboard shortcuts working.
        scroll.MouseLeftButtonDown += (_, _) => { _selection.Clear(); Render(); Focus(); };
        return scroll;
    }

    private FrameworkElement Item(FileEntry f, bool list, double icon, double spacing)
    {
        var selected = _selection.Contains(f.Path);
        var name = _model.Config.Bool("hideExtensions") && !f.IsDirectory
            ? Path.GetFileNameWithoutExtension(f.Name) : f.Name;

        // List rows use an 18-pixel icon; the flag passed to ShellIcons.For is true only for sizes
        // over 32.
        var thumb = new Image { Source = ShellIcons.For(f.Path, icon > 32), Width = list ? 18 : icon, Height = list ? 18 : icon };
        var text = new TextBlock
        {
            Text = name,
            FontSize = list ? 12 : _model.Config.Clamped("labelSize", 10.5, 8, 20),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = list ? TextWrapping.NoWrap : TextWrapping.Wrap,
            MaxHeight = list ? double.PositiveInfinity : 30,
            TextAlignment = list ? TextAlignment.Left : TextAlignment.Center,
            Margin = list ? new Thickness(8, 0, 0, 0) : new Thickness(0, 3, 0, 0),
        };
        Panel row = list ? new StackPanel { Orientation = Orientation.Horizontal } : new StackPanel();
        row.Children.Add(thumb);
        row.Children.Add(text);

        // Grid cells are the icon width plus 36 so the label has room; list cells size themselves
        // (NaN).
        var cell = new Border
        {
            Child = row, Padding = new Thickness(4), Margin = new Thickness(spacing / 2),
            CornerRadius = new CornerRadius(8), Width = list ? double.NaN : icon + 36,
            Background = selected ? Ui.Brush(_model.Config.Str("accentHex", Theme.AccentHex), 0.28) : Brushes.Transparent,
            ToolTip = f.Name, AllowDrop = true, Focusable = false,
        };

        cell.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click opens only this file. A single press selects, records where a drag
            // may start and takes focus.
            if (e.ClickCount == 2) { Open([f.Path]); e.Handled = true; return; }
            Click(f);
            _dragStart = e.GetPosition(this);
            _dragCandidate = f.Path;
            Focus();
            e.Handled = true;
        };
        cell.MouseMove += (_, e) =>
        {
            // A drag starts only after the pointer passes the system drag distance, and only once
            // per press, because _dragCandidate is cleared.
            if (e.LeftButton != MouseButtonState.Pressed || _dragCandidate != f.Path) return;
            var d = e.GetPosition(this) - _dragStart;
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _dragCandidate = null;
            // Dragging a selected tile carries the whole selection; an unselected tile goes alone.
            var targets = _selection.Contains(f.Path) ? _selection.ToArray() : [f.Path];
            DragDrop.DoDragDrop(cell, new DataObject(DataFormats.FileDrop, targets), DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
        };
        cell.DragEnter += (_, _) => cell.BorderBrush = AccentBrush;
        cell.DragLeave += (_, _) => cell.BorderBrush = null;
        // The border is always 2 wide and only its brush changes, so the drag highlight doesn't
        // shift the layout.
        cell.BorderThickness = new Thickness(2);
        cell.Drop += (_, e) =>
        {
            cell.BorderBrush = null;
            // Marked handled so the zone's own Drop doesn't accept the same files again.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) DropOnItem(f, paths);
            e.Handled = true;
        };
        cell.ContextMenu = ItemMenu(f);
        return cell;
    }

    private string? _dragCandidate;
    private Point _dragStart;
    private double _scrollOffset;
    /// <summary>
    /// The frame height of a rolled-up zone, and the header bar's height.
    /// </summary>
    private const double HeaderHeight = 38;

    /// Click selects; ctrl-click toggles, shift-click extends from the anchor.
    private void Click(FileEntry f)
    {
        // Ctrl toggles one file. Shift with a selection takes the first selected file in display
        // order as the anchor and selects the inclusive range: anchor at index 2 and a click at 5
        // gives 2–5, and a click at 0 gives 0–2.
        var mods = Keyboard.Modifiers;
        if (mods.HasFlag(ModifierKeys.Control))
            { if (!_selection.Remove(f.Path)) _selection.Add(f.Path); }
        else if (mods.HasFlag(ModifierKeys.Shift) && _selection.Count > 0)
        {
            var anchor = _files.FindIndex(x => _selection.Contains(x.Path));
            var end = _files.IndexOf(f);
            _selection.Clear();
            foreach (var x in _files.Skip(Math.Min(anchor, end)).Take(Math.Abs(anchor - end) + 1))
                _selection.Add(x.Path);
        }
        else { _selection.Clear(); _selection.Add(f.Path); }
        Render();
    }

    // MARK: Menus

    private ContextMenu ZoneMenu()
    {
        MenuItem Item(string h, Action a)
        {
            var m = new MenuItem { Header = h };
            m.Click += (_, _) => a();
            return m;
        }
        MenuItem Toggle(string h, string key)
        {
            var m = new MenuItem { Header = h, IsCheckable = true, IsChecked = _model.Config.Bool(key) };
            m.Click += (_, _) => _model.Set(key, m.IsChecked);
            return m;
        }
        var menu = new ContextMenu();
        menu.Items.Add(Choice("View", "view", "grid", [("grid", "Icons"), ("list", "List")]));
        menu.Items.Add(Choice("Sort By", "sort", "name", [
            ("name", "Name"), ("date", "Date Modified"), ("kind", "Kind"), ("size", "Size"), ("custom", "Manual (drag to reorder)"),
        ]));
        var size = new MenuItem { Header = "Icon Size" };
        foreach (var (v, label) in new (double, string)[] { (32, "Small"), (44, "Medium"), (60, "Large"), (80, "Huge") })
        {
            // The check compares within 0.5, so a stored size that is fractional or clamped still
            // matches its preset.
            var m = new MenuItem { Header = label, IsCheckable = true, IsChecked = Math.Abs(_model.Config.Num("iconSize", 44) - v) < 0.5 };
            m.Click += (_, _) => _model.Set("iconSize", v);
            size.Items.Add(m);
        }
        menu.Items.Add(size);
        menu.Items.Add(Toggle("Type Tabs", "typeTabs"));
        menu.Items.Add(Toggle("Roll Up When Not Hovered", "autoCollapse"));
        menu.Items.Add(Toggle("Lock Position", "locked"));
        menu.Items.Add(new Separator());
        // A shelf has no folder of its own, so New Folder and Open Folder are offered only outside
        // shelf mode.
        if (Mode != "shelf") menu.Items.Add(Item("New Folder", NewFolder));
        menu.Items.Add(Item("Paste", Paste));
        if (Mode != "shelf") menu.Items.Add(Item("Open Folder in Explorer", () => Open([Source])));
        menu.Items.Add(Item("Arrange All Zones", AppState.Current.ArrangeZones));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Configure Zone…", () => StudioWindow.Show(StudioSection.Desktop, _model)));
        return menu;
    }

    private ContextMenu ItemMenu(FileEntry f)
    {
        // Rebuilt on open so the items reflect the current selection.
        var menu = new ContextMenu();
        MenuItem Simple(string h, Action a)
        {
            var m = new MenuItem { Header = h };
            m.Click += (_, _) => a();
            menu.Items.Add(m);
            return m;
        }
        menu.Opened += (_, _) =>
        {
            menu.Items.Clear();
            // A right-click on a selected file acts on the whole selection; on any other file it
            // acts only on that file.
            var targets = _selection.Contains(f.Path) ? _selection.ToArray() : [f.Path];
            var many = targets.Length > 1;
            Simple(many ? $"Open {targets.Length} Items" : "Open", () => Open(targets));
            // Explorer selects only the first target.
            Simple("Show in Explorer", () =>
                Process.Start("explorer.exe", "/select,\"" + targets[0] + "\""));
            menu.Items.Add(new Separator());
            if (!many && Mode != "shelf") Simple("Rename…", () => Rename(f.Path));
            Simple("Duplicate", () => { foreach (var p in targets) Duplicate(p); });
            Simple(many ? $"Compress {targets.Length} Items" : $"Compress “{f.Name}”",
                () => Compress(targets));
            Simple("Copy", () => Copy(targets));
            Simple("Copy Path", () => Clipboard.SetText(string.Join(Environment.NewLine, targets)));
            if (!many) Simple("Properties", () => Properties(f.Path));
            // Offered only when this zone pins the file's name; removing the pin hands the file
            // back to the zone rules.
            if (_model.Config.List("pinned").Contains(f.Name, Paths.NameComparer))
                Simple("Let Rules Decide Its Zone", () => _model.Set("pinned",
                    _model.Config.List("pinned").Where(n => !Paths.NameComparer.Equals(n, f.Name))));
            menu.Items.Add(new Separator());
            // Removing from a shelf drops only the stored path and leaves the file where it is.
            if (Mode == "shelf") Simple("Remove from Shelf", () => RemoveFromShelf(targets));
            else Simple("Delete (to Recycle Bin)", () => Recycle(targets));
        };
        // This blank item is cleared by the Opened handler before the real items are added.
        menu.Items.Add(new MenuItem());
        return menu;
    }

    private MenuItem Choice(string h, string key, string def, (string v, string label)[] options)
    {
        var root = new MenuItem { Header = h };
        foreach (var (v, label) in options)
        {
            // Each option is checked when the setting, or its default, equals the option's value,
            // so the submenu acts like radio buttons.
            var m = new MenuItem { Header = label, IsCheckable = true, IsChecked = _model.Config.Str(key, def) == v };
            m.Click += (_, _) => _model.Set(key, v);
            root.Items.Add(m);
        }
        return root;
    }

    // MARK: Actions

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Only visible selected files, in display order, so keys never act on files hidden by a
        // tab or search.
        var sel = _files.Where(f => _selection.Contains(f.Path)).Select(f => f.Path).ToArray();
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Enter when sel.Length > 0:
                Open(sel);
                break;
            case Key.F2 when sel.Length == 1 && Mode != "shelf":
                Rename(sel[0]);
                break;
            case Key.Delete when sel.Length > 0:
                if (Mode == "shelf") RemoveFromShelf(sel); else Recycle(sel);
                break;
            case Key.Escape:
                _selection.Clear();
                Render();
                break;
            case Key.A when ctrl:
                foreach (var f in _files) _selection.Add(f.Path);
                Render();
                break;
            case Key.C when ctrl && sel.Length > 0:
                Copy(sel);
                break;
            case Key.V when ctrl:
                Paste();
                break;
            case Key.D when ctrl && sel.Length > 0:
                foreach (var p in sel) Duplicate(p);
                break;
            case Key.F when ctrl:
                _searching = true;
                Render();
                break;
            // Left and Up, and Right and Down, move by one file in display order, even in the
            // grid.
            case Key.Up or Key.Left: Step(-1); break;
            case Key.Down or Key.Right: Step(1); break;
            // Any other key is left unhandled for other handlers.
            default: return;
        }
        e.Handled = true;
    }

    /// Move the selection one file (keyboard navigation).
    private void Step(int delta)
    {
        if (_files.Count == 0) return;
        var i = _files.FindIndex(f => _selection.Contains(f.Path));
        // With nothing selected, forward starts at the first file and backward at the last;
        // otherwise the index is clamped, so with 5 files and index 4 selected, +1 stays at 4. The
        // selection shrinks to that one file.
        var next = Math.Clamp(i < 0 ? (delta > 0 ? 0 : _files.Count - 1) : i + delta, 0, _files.Count - 1);
        _selection.Clear();
        _selection.Add(_files[next].Path);
        Render();
    }

    private void ToggleCollapse()
    {
        var c = !Collapsed;
        // The current height is saved before rolling up, so expanding later restores it.
        if (c) _model.Set("expandedH", _model.Frame.H);
        _model.Set("collapsed", c);
        _hoverExpanded = false;
        SetHeight(!c);
        Render();
    }

    private void SetHeight(bool expanded)
    {
        var e = _model.Config.Num("expandedH", 220);
        var f = _model.Frame;
        // Expanded height is the saved "expandedH" (default 220) but at least 120; rolled-up
        // height is just the header.
        _model.Frame = f with { H = expanded ? Math.Max(e, 120) : HeaderHeight };
    }

    internal static void Open(IEnumerable<string> paths)
    {
        // Each path goes to the shell on its own, and one that fails to start beeps without
        // stopping the others.
        foreach (var p in paths)
            try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                { SystemSounds.Beep.Play(); }
    }

    private void Rename(string path)
    {
        var current = Path.GetFileName(path);
        var raw = Prompt.Ask("Rename", $"New name for “{current}”:", current);
        if (raw is null) return;
        // A null prompt result means cancel; a null from the validator means an unusable name,
        // which beeps. Move does not overwrite, so an existing name fails and its message is
        // shown.
        var name = Validators.ValidFileName(raw, current);
        if (name is null) { SystemSounds.Beep.Play(); return; }
        var dest = Path.Join(Path.GetDirectoryName(path), name);
        try
        {
            if (Directory.Exists(path)) Directory.Move(path, dest);
            else File.Move(path, dest, false);

            // Keep curated pins and custom order addressing the right file, in the zones on its
            // folder only: pins are names, so another folder's file of the same name keeps its own.
            foreach (var w in AppState.Current.Widgets.Where(w => w.Kind == WidgetKind.Zone
                && Paths.Same(w.Config.Str("source", Paths.Desktop), Path.GetDirectoryName(path)!)))
            {
                var pinned = w.Config.List("pinned").Select(n => Paths.NameComparer.Equals(n, current) ? name : n).ToList();
                var order = w.Config.List("order").Select(n => Paths.NameComparer.Equals(n, current) ? name : n).ToList();
                w.Set("pinned", pinned);
                w.Set("order", order);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void Duplicate(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path)!;
            // "report.txt" duplicates as "report copy.txt", made unique by FileOps.UniquePath if
            // that name exists.
            var name = Path.GetFileNameWithoutExtension(path) + " copy" + Path.GetExtension(path);
            var dest = FileOps.UniquePath(Path.Join(dir, name));
            if (Directory.Exists(path)) Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(path, dest);
            else File.Copy(path, dest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SystemSounds.Beep.Play(); }
    }

    private static void Compress(string[] paths)
    {
        var folder = Path.GetDirectoryName(paths[0])!;
        // The archive goes in the first item's folder; one item names it after that item, and
        // several items make "Archive.zip", made unique as needed.
        var dest = FileOps.UniquePath(Path.Join(folder, (paths.Length == 1
            ? Path.GetFileNameWithoutExtension(paths[0]) : "Archive") + ".zip"));
        // Zipping runs on the thread pool, and the UI doesn't wait. On an I/O error the partial
        // archive is removed and a beep tells of the failure.
        _ = Task.Run(() =>
        {
            try
            {
                using var zip = ZipFile.Open(dest, ZipArchiveMode.Create);
                foreach (var p in paths)
                {
                    if (File.Exists(p)) zip.CreateEntryFromFile(p, Path.GetFileName(p));
                    else if (Directory.Exists(p))
                    {
                        // Store the folder top-level, preserving its path beneath it.
                        var parent = Path.GetDirectoryName(p)!;
                        // Entry names are relative to the folder's parent: parent C:\a and file
                        // C:\a\docs\x.txt give "docs/x.txt", with the forward slashes that zip
                        // names use.
                        foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                            zip.CreateEntryFromFile(f, Path.GetRelativePath(parent, f).Replace(Path.DirectorySeparatorChar, '/'));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                SystemSounds.Beep.Play();
                File.Delete(dest);
            }
        });
    }

    private static void Copy(string[] paths)
    {
        // Puts the paths on the clipboard as a file drop list, the form that Paste reads back.
        var list = new System.Collections.Specialized.StringCollection();
        list.AddRange(paths);
        Clipboard.SetFileDropList(list);
    }

    private void Paste()
    {
        if (!Clipboard.ContainsFileDropList()) return;
        var paths = Clipboard.GetFileDropList().Cast<string>().ToArray();
        if (Mode == "shelf") { Accept(paths, null); return; }
        var copied = new List<string>();
        foreach (var p in paths)
        {
            try
            {
                // Each item is copied into the source folder under a unique name; a shelf instead
                // stores the original paths through Accept.
                var dest = FileOps.UniquePath(Path.Join(Source, Path.GetFileName(p)));
                if (Directory.Exists(p)) Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(p, dest);
                else File.Copy(p, dest);
                copied.Add(dest);
            }
            // A copy that fails is heard, so the paste doesn't look complete.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SystemSounds.Beep.Play(); }
        }
        // The copies already sit in the source folder, so Accept only pins them; "everything"
        // zones pin nothing.
        if (Mode != "everything") Accept(copied, null);
    }

    private void NewFolder()
    {
        // Created under a unique "New folder" name and pinned unless in "everything" mode. The
        // rename prompt is queued at Background priority so it opens after the current work, and a
        // failure to create is ignored.
        var dest = FileOps.UniquePath(Path.Join(Source, "New folder"));
        try
        {
            Directory.CreateDirectory(dest);
            if (Mode != "everything") Accept([dest], null);
            Dispatcher.InvokeAsync(() => Rename(dest), System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Drops matching stored paths from the shelf list without touching the files.
    /// </summary>
    private void RemoveFromShelf(string[] paths)
        => _model.Set("items", _model.Config.List("items").Where(i => !paths.Contains(i, Paths.Comparer)));

    private void Recycle(string[] paths)
    {
        foreach (var p in paths)
        {
            try
            {
                // Folders and files go to the Recycle Bin with only error dialogs shown; a failed
                // or cancelled item is skipped quietly.
                if (Directory.Exists(p)) Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(p,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(p,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or OperationCanceledException) { }
        }
        // The selection is cleared, so no recycled path stays selected.
        _selection.Clear();
    }

    private static void Properties(string path)
    {
        // Invokes the shell's "properties" verb on the path to show its Properties dialog.
        var info = new ShellIcons.SHELLEXECUTEINFO { cbSize = Marshal.SizeOf<ShellIcons.SHELLEXECUTEINFO>(), lpVerb = "properties", lpFile = path, nShow = 1, fMask = 0x0000000C };
        ShellIcons.ShellExecute(ref info);
    }
}
