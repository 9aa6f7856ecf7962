/*
 * Builds the whole settings window in code: a sidebar lists every section except Welcome, and
 * choosing one rebuilds the right-hand page from scratch through Render. Each page reads the
 * current settings or widget models when it is built, and its control handlers write changes
 * straight back, usually followed by State.SettingsChanged with a tag and often by another Render
 * so the page shows the change. Show reuses one static instance, which is created on first use and
 * cleared when the window closes. The Auto-Organize page also re-renders whenever the organizer
 * service reports a log change. Its last run result lives in a field so it survives those
 * rebuilds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using SyveTix.Windows.Services;

namespace SyveTix.Windows.Studio;

/// <summary>
/// The settings window, and its pages.
/// </summary>
public sealed class StudioWindow : Window
{
    /// <summary>
    /// The one open window, or null before the first Show and again after the window closes.
    /// </summary>
    private static StudioWindow? _instance;
    /// <summary>
    /// Sidebar whose items carry their StudioSection in Tag. Its selection decides which page
    /// Render shows and whether RenderOrganizerIfShown redraws.
    /// </summary>
    private readonly ListBox _nav;
    /// <summary>
    /// Host for the current page. Each Render replaces its content with a newly built tree, so a
    /// page keeps nothing between visits except what is held in fields.
    /// </summary>
    private readonly ContentControl _page;
    /// <summary>
    /// Widget last chosen on My Desktop, so the page reselects it when it is rebuilt or when Show
    /// passes one. Set to null when that widget is removed from the inspector.
    /// </summary>
    private WidgetModel? _selected;
    /// <summary>
    /// Empty until Run All Rules Now first finishes in this window.
    /// </summary>
    private string _organizerResult = "";   // outlives the re-renders that the organizer's moves cause
    /// <summary>
    /// Both shortcuts are read on every access rather than cached, so handlers that run later see
    /// the AppState and settings current at that moment.
    /// </summary>
    private static AppState State => AppState.Current;
    private static AppSettings S => State.Settings;

    /// <summary>
    /// Opens the window, or focuses it if it is already open. Without a section, it stays on the
    /// section already selected in the sidebar, or uses Gallery when nothing is selected. A passed
    /// widget is stored before navigating, so a My Desktop page built next will select it.
    /// </summary>
    public static void Show(StudioSection? section, WidgetModel? select = null)
    {
        _instance ??= new StudioWindow();
        if (select is not null) _instance._selected = select;
        // For example, Show(null) on a new window finds no selected item, so the Tag cast gives
        // null and Gallery is used.
        _instance.Navigate(section ?? (_instance._nav.SelectedItem as ListBoxItem)?.Tag as StudioSection? ?? StudioSection.Gallery);
        _instance.Show();
        _instance.Activate();
        // A minimized window is restored after Activate so the page actually comes into view.
        if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Private, so the only way to get a window is through Show and its single instance.
    /// </summary>
    private StudioWindow()
    {
        Title = "SyveTix Studio";
        Width = 1000;
        Height = 680;
        MinWidth = 820;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");

        _nav = new ListBox { Width = 200, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        // Welcome gets no sidebar entry; Navigate handles it by clearing the selection instead.
        foreach (var section in Enum.GetValues<StudioSection>().Where(section => section != StudioSection.Welcome))
        {
            _nav.Items.Add(new ListBoxItem
            {
                Content = Label(section),
                Tag = section,
                Padding = new Thickness(12, 8, 12, 8),
                FontSize = 14,
            });
        }
        // Fires both on clicks and when Navigate sets SelectedItem in code. When the selection is
        // cleared for Welcome the pattern fails, so nothing is rendered from here.
        _nav.SelectionChanged += (_, _) =>
        {
            if (_nav.SelectedItem is ListBoxItem item && item.Tag is StudioSection section) Render(section);
        };

        // Sidebar docked on the left; the scrolling page fills the rest.
        var split = new DockPanel();
        var sidebar = new Border
        {
            Child = _nav,
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
            Padding = new Thickness(8, 16, 8, 8),
        };
        DockPanel.SetDock(sidebar, Dock.Left);
        split.Children.Add(sidebar);

        // _page is assigned inside the initializer. The ScrollViewer lets long pages such as
        // Privacy scroll.
        var scroll = new ScrollViewer { Content = _page = new ContentControl(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 20, 28, 20) };
        split.Children.Add(scroll);
        Content = split;
        // Subscribes only if an organizer service exists when the window is built.
        if (OrganizerService.Instance is { } organizer) organizer.LogChanged += RenderOrganizerIfShown;
        // Clearing _instance makes the next Show build a new window. Removing the handler stops
        // the service from holding and redrawing a closed window.
        Closed += (_, _) => { _instance = null; if (OrganizerService.Instance is { } o) o.LogChanged -= RenderOrganizerIfShown; };
    }

    /// <summary>
    /// Sidebar text. Sections without a case show their enum name, so Appearance reads
    /// "Appearance".
    /// </summary>
    private static string Label(StudioSection s) => s switch
    {
        StudioSection.Gallery => "Widget Gallery",
        StudioSection.Desktop => "My Desktop",
        StudioSection.Organizer => "Auto-Organize",
        _ => s.ToString(),
    };

    /// <summary>
    /// Selects the sidebar item for the section and renders its page. Welcome has no item, so it
    /// clears the selection and renders directly.
    /// </summary>
    private void Navigate(StudioSection s)
    {
        if (s == StudioSection.Welcome) { _nav.SelectedItem = null; Render(s); return; }
        // First throws if no item matches. Every section except Welcome, which returns above, gets
        // an item in the constructor.
        _nav.SelectedItem = _nav.Items.Cast<ListBoxItem>().First(i => (StudioSection)i.Tag == s);
        Render(s);
    }

    /// <summary>
    /// Builds a new page tree for the section. General and any section without its own case fall
    /// through to General().
    /// </summary>
    private void Render(StudioSection s)
    {
        _page.Content = s switch
        {
            StudioSection.Welcome => Welcome(),
            StudioSection.Gallery => Gallery(),
            StudioSection.Desktop => DesktopPage(),
            StudioSection.Organizer => Organizer(),
            StudioSection.Appearance => Appearance(),
            StudioSection.Profiles => Profiles(),
            StudioSection.Privacy => Privacy(),
            _ => General(),
        };
    }

    // ---------------------------------------------------------------- common UI

    private static TextBlock H1(string t) => new() { Text = t, FontSize = 26, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>
    /// The top margin on H2 separates sections; P caps width at 680 so paragraphs keep a readable
    /// line length.
    /// </summary>
    private static TextBlock H2(string t) => new() { Text = t, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 6) };
    private static TextBlock P(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(0, 0, 0, 8), MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Shared button factory. A primary button is filled with the accent color read when it is
    /// built, so an accent change only shows on buttons built after it.
    /// </summary>
    private static Button Btn(string t, Action a, bool primary = false)
    {
        var b = new Button { Content = t, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left };
        // Non-primary buttons keep the default look.
        if (primary)
        {
            b.Background = Ui.Brush(S.Theme.AccentHex, 1);
            b.Foreground = Brushes.White;
            b.BorderThickness = new Thickness(0);
        }
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>
    /// Uses Click rather than Checked/Unchecked, so creating the box with its current value never
    /// calls set; only user toggles do.
    /// </summary>
    private static CheckBox Check(string label, bool value, Action<bool> set)
    {
        var c = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
        c.Click += (_, _) => set(c.IsChecked == true);
        return c;
    }

    /// <summary>
    /// Lays the given elements side by side in a horizontal StackPanel with a small vertical
    /// margin.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    /// <summary>
    /// Every page's root: a left-aligned vertical stack capped at 900 wide.
    /// </summary>
    private static StackPanel Page(params UIElement[] children)
    {
        var p = new StackPanel { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    // ---------------------------------------------------------------- welcome

    private UIElement Welcome() => Page(
        H1("Welcome to SyveTix"),
        P("A tidy desktop and the widgets you actually use, in one light app."),
        H2("Zones are your desktop"),
        P("Files are grouped into zones by type, or wherever you drag them. Explorer's own desktop icons are hidden while SyveTix runs, so each file shows once. Nothing is moved: your files stay in your Desktop folder."),
        H2("Drag everything"),
        P("Drag a zone by its title, any widget by the bar that appears on hover, and files between zones, into folders or out to other apps."),
        H2("Built to stay out of the way"),
        P("Native and light: widgets pause when the screen is locked, and nothing is sent anywhere unless you add a widget that needs the internet."),
        Check("Let zones replace Explorer's desktop icons", S.ZonesReplaceIcons, v => { S.ZonesReplaceIcons = v; State.SettingsChanged(nameof(S.ZonesReplaceIcons)); }),
        Check("Start SyveTix with Windows", StartWithWindows.Enabled, v => StartWithWindows.Enabled = v),
        Btn("Get Started", () => { S.Onboarded = true; State.SettingsChanged("Welcome"); Navigate(StudioSection.Gallery); }, true));

    // ---------------------------------------------------------------- gallery

    private UIElement Gallery()
    {
        // Holds the grouped cards and is refilled on every search change.
        var list = new StackPanel();
        var search = new TextBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 12) };
        // Refills the list from Presets.All, keeping presets whose title or subtitle contains the
        // query, ignoring case. An empty query keeps every preset, and a category with no match
        // gets no heading.
        void Fill()
        {
            list.Children.Clear();
            // Trimmed, so a search of only spaces shows everything.
            var q = search.Text.Trim();
            // GroupBy keeps categories in the order they first appear in Presets.All.
            foreach (var group in Presets.All.Where(p => q.Length == 0 || p.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Subtitle.Contains(q, StringComparison.OrdinalIgnoreCase)).GroupBy(p => p.Category))
            {
                list.Children.Add(H2(group.Key));
                var wrap = new WrapPanel();
                foreach (var preset in group)
                {
                    var card = new Border
                    {
                        Width = 220, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(14),
                        CornerRadius = new CornerRadius(14),
                        Background = new SolidColorBrush(Color.FromArgb(22, 128, 128, 128)),
                    };
                    var stack = new StackPanel();
                    stack.Children.Add(new TextBlock { Text = preset.Title, FontWeight = FontWeights.SemiBold, FontSize = 14 });
                    // A fixed height of 34 keeps cards the same size whatever the subtitle length.
                    stack.Children.Add(new TextBlock { Text = preset.Subtitle, TextWrapping = TextWrapping.Wrap, Opacity = 0.65, FontSize = 12, Height = 34, Margin = new Thickness(0, 2, 0, 8) });
                    // macOS-only presets still get a card, but with a plain button labeled "macOS
                    // only" instead of the primary Add button.
                    stack.Children.Add(Btn(WidgetKinds.IsMacOnly(preset.Kind) ? "macOS only" : "Add to Desktop", () =>
                    {
                        // The handler checks again, so clicking a macOS-only card does nothing.
                        if (WidgetKinds.IsMacOnly(preset.Kind)) return;
                        // Each click calls State.Add, and the gallery is not rebuilt afterwards.
                        State.Add(preset);
                    }, !WidgetKinds.IsMacOnly(preset.Kind)));
                    card.Child = stack;
                    wrap.Children.Add(card);
                }
                list.Children.Add(wrap);
            }
        }
        // Every keystroke rebuilds the whole list.
        search.TextChanged += (_, _) => Fill();
        // First fill, before the page is returned.
        Fill();
        return Page(H1("Widget Gallery"),
            P("Add widgets and file zones to your desktop. Hover a widget to drag or resize it; right-click for options."),
            search, list);
    }

    // ---------------------------------------------------------------- desktop page

    private UIElement DesktopPage()
    {
        // A fixed 260-wide widget list on the left; the inspector takes the rest.
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var list = new ListBox { Margin = new Thickness(0, 0, 20, 0), MinHeight = 400 };
        // The list is a snapshot of State.Widgets taken at build time. Hidden widgets stay listed
        // with a marker, and changes made elsewhere only show after the page is rebuilt.
        foreach (var w in State.Widgets)
            list.Items.Add(new ListBoxItem { Content = $"{w.DisplayName}   ·   {WidgetKinds.Title(w.Kind)}{(w.Hidden ? "  (hidden)" : "")}", Tag = w, Padding = new Thickness(8, 6, 8, 6) });

        var inspector = new ContentControl();
        // Records the choice in _selected so a rebuild can restore it, and shows that widget's
        // inspector.
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem item && item.Tag is WidgetModel m) { _selected = m; inspector.Content = Inspector(m); }
        };
        if (_selected != null)
        {
            // Matches by reference. The handler above is attached first, so this selection fires
            // it and fills the inspector. If the widget is no longer listed, nothing is selected.
            list.SelectedItem = list.Items.Cast<ListBoxItem>().FirstOrDefault(i => i.Tag == _selected);
        }
        // The placeholder text depends on whether any widget exists at all.
        if (list.SelectedItem is null) inspector.Content = P(State.Widgets.Count == 0 ? "No widgets yet. Add some from the Gallery." : "Select a widget to configure it.");

        Grid.SetColumn(list, 0);
        Grid.SetColumn(inspector, 1);
        split.Children.Add(list);
        split.Children.Add(inspector);
        return Page(H1("My Desktop"), split);
    }

    /// <summary>
    /// Kind-specific fields from Fields.For come first, then the shared Look and Placement
    /// controls. Every control writes to the model through m.Set as it changes. The inspector is
    /// rebuilt only when its list selection changes or when Remove re-renders the page.
    /// </summary>
    private UIElement Inspector(WidgetModel m)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = m.DisplayName, FontSize = 20, FontWeight = FontWeights.Bold });
        stack.Children.Add(P(WidgetKinds.Title(m.Kind)));
        foreach (var field in Fields.For(m.Kind)) stack.Children.Add(Field(m, field));
        stack.Children.Add(H2("Look"));
        // The empty "Use theme" value is removed by Field's Choice handler rather than stored,
        // which clears the material key.
        stack.Children.Add(Field(m, new Field("material", "Background", FieldType.Choice, new[]
        { ("", "Use theme"), ("glass", "Glass"), ("frosted", "Frosted"), ("dark", "Smoke"), ("solid", "Solid"), ("gradient", "Gradient"), ("clear", "Clear") })));
        stack.Children.Add(Field(m, new Field("tintHex", "Tint color (#RRGGBB)", FieldType.Text)));
        // Range 0 to 1, default 0.45 when the key is unset.
        stack.Children.Add(Field(m, new Field("tintOpacity", "Tint strength", FieldType.Slider, null, 0, 1, 0.45)));
        // The chosen image's full path is stored under bgImage; Remove Image clears that key by
        // setting null.
        stack.Children.Add(Row(Btn("Background Image…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
            if (dialog.ShowDialog() == true) m.Set("bgImage", dialog.FileName);
        }), Btn("Remove Image", () => m.Set("bgImage", (ConfigValue?)null))));
        // Blur ranges from 0 to 30 with no blur by default; darkening ranges from 0 to 0.8 with
        // 0.25 by default.
        stack.Children.Add(Field(m, new Field("bgBlur", "Image blur", FieldType.Slider, null, 0, 30, 0)));
        stack.Children.Add(Field(m, new Field("bgDim", "Image darken", FieldType.Slider, null, 0, 0.8, 0.25)));
        stack.Children.Add(H2("Placement"));
        stack.Children.Add(Check("Keep above windows", m.Config.Bool("floating"), v => m.Set("floating", v)));
        stack.Children.Add(Check("Lock position", m.Config.Bool("locked"), v => m.Set("locked", v)));
        // Hidden is a model property, not a config key. The "(hidden)" mark in the list updates
        // only when the page is rebuilt.
        stack.Children.Add(Check("Hidden", m.Hidden, v => m.Hidden = v));
        stack.Children.Add(Check("Show on all displays", m.Config.Bool("allDisplays"), v => m.Set("allDisplays", v)));
        stack.Children.Add(Check("Click through (turn on Edit Layout to change it)", m.Config.Bool("clickThrough"), v => m.Set("clickThrough", v)));
        stack.Children.Add(Check("Hide in screenshots and screen sharing", m.Config.Bool("private"), v => m.Set("private", v)));
        // Neither ordering button rebuilds the page.
        stack.Children.Add(Row(Btn("Bring to Front", () => State.BringToFront(m)), Btn("Send to Back", () => State.SendToBack(m))));
        // Remove clears _selected before re-rendering, so the rebuilt page shows the placeholder.
        // Duplicate does not re-render, so the copy is listed only after the page is rebuilt.
        stack.Children.Add(Row(Btn("Duplicate", () => State.Duplicate(m)), Btn("Remove Widget", () => { State.Remove(m); _selected = null; Render(StudioSection.Desktop); })));
        return stack;
    }

    /// <summary>
    /// Builds the label, editor and optional hint for one field. Text-like editors commit when they
    /// lose focus; sliders, choices and toggles commit on every change; folders commit when the
    /// dialog returns a folder.
    /// </summary>
    private static UIElement Field(WidgetModel m, Field f)
    {
        var label = new TextBlock { Text = f.Label, Margin = new Thickness(0, 8, 0, 2), Opacity = 0.8 };
        FrameworkElement editor;
        switch (f.Type)
        {
            case FieldType.Bool:
                // Returns the check box alone, with no separate label or hint. A Default above 0
                // means checked when the key is unset.
                return Check(f.Label, m.Config.Bool(f.Key, f.Default > 0), v => m.Set(f.Key, v));
            case FieldType.Number:
                // Shown in the current culture and parsed below with the same culture, so 12.5
                // appears as "12,5" under a comma-decimal culture and reads back as 12.5.
                var number = new TextBox { Text = m.Config.Num(f.Key, f.Default).ToString(CultureInfo.CurrentCulture), Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
                // Text that doesn't parse, or parses to infinity or NaN, is ignored. A valid
                // number is clamped: with Min 0 and Max 100, typing 250 stores 100 while the box
                // still shows 250.
                number.LostFocus += (_, _) => { if (double.TryParse(number.Text, out var d) && double.IsFinite(d)) m.Set(f.Key, Math.Clamp(d, f.Min, f.Max)); };
                editor = number;
                break;
            case FieldType.Slider:
                // Clamped keeps a stored out-of-range value inside the slider's range.
                var slider = new Slider { Minimum = f.Min, Maximum = f.Max, Value = m.Config.Clamped(f.Key, f.Default, f.Min, f.Max), Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
                // Rounded to two decimals, so 0.4567 is stored as 0.46. Each drag step writes to
                // the model.
                slider.ValueChanged += (_, e) => m.Set(f.Key, Math.Round(e.NewValue, 2));
                editor = slider;
                break;
            case FieldType.Choice:
                var choice = new ComboBox { Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
                foreach (var (value, name) in f.Options) choice.Items.Add(new ComboBoxItem { Content = name, Tag = value });
                // Selects the option whose value equals the stored string, or the first option's
                // value when the key is unset. An unknown stored value falls back to the first
                // item. This runs before SelectionChanged is attached, so building the box writes
                // nothing.
                choice.SelectedItem = choice.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == m.Config.Str(f.Key, f.Options[0].value)) ?? choice.Items[0];
                choice.SelectionChanged += (_, _) =>
                {
                    if (choice.SelectedItem is ComboBoxItem item && item.Tag is string value)
                    {
                        // An empty option value clears the key instead of storing an empty string.
                        if (value.Length == 0) m.Set(f.Key, (ConfigValue?)null);
                        else m.Set(f.Key, value);
                    }
                };
                editor = choice;
                break;
            case FieldType.Lines:
                // Each list entry goes on its own line. NoWrap keeps one entry per visual line.
                var lines = new TextBox { Text = string.Join(Environment.NewLine, m.Config.List(f.Key)), AcceptsReturn = true, MinHeight = 80, MaxHeight = 200, Width = 460, HorizontalAlignment = HorizontalAlignment.Left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap };
                // The text is split on CRLF or LF, each line is trimmed, and lines left empty are
                // dropped.
                lines.LostFocus += (_, _) => m.Set(f.Key, lines.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0));
                editor = lines;
                break;
            case FieldType.Kinds:
                var kinds = new WrapPanel { MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
                // One toggle per FileKind. These toggles always read and write the "kinds" key,
                // not f.Key.
                foreach (var kind in Enum.GetValues<FileKind>())
                {
                    var toggle = new System.Windows.Controls.Primitives.ToggleButton { Content = FileKinds.Title(kind), IsChecked = m.Config.List("kinds").Contains(FileKinds.RawValue(kind)), Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 3, 10, 3) };
                    toggle.Click += (_, _) =>
                    {
                        // The list is read fresh on every click, so several toggles on the same
                        // page don't overwrite each other's changes. The Contains check keeps a
                        // kind from being added twice.
                        var next = m.Config.List("kinds").ToList();
                        if (toggle.IsChecked == true) { if (!next.Contains(FileKinds.RawValue(kind))) next.Add(FileKinds.RawValue(kind)); }
                        else next.Remove(FileKinds.RawValue(kind));
                        m.Set("kinds", next);
                    };
                    kinds.Children.Add(toggle);
                }
                editor = kinds;
                break;
            case FieldType.Folder:
                // The "source" key shows the Desktop path when unset; other folder keys show
                // nothing until one is chosen.
                var path = new TextBlock { Text = m.Config.Str(f.Key, f.Key == "source" ? Paths.Desktop : ""), Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 380, TextTrimming = TextTrimming.CharacterEllipsis };
                var choose = Btn("Choose…", () =>
                {
                    // The dialog opens at the stored folder, normalized, or at the Desktop when
                    // none is stored.
                    var d = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = Paths.Normalize(m.Config.Str(f.Key, Paths.Desktop)) };
                    // The path label is updated directly because the inspector isn't rebuilt after
                    // the choice.
                    if (d.ShowDialog() == true) { m.Set(f.Key, d.FolderName); path.Text = d.FolderName; }
                });
                editor = Row(choose, path);
                break;
            case FieldType.Command:
                // Multi-line monospace editor for a command string, with wrapping on.
                var command = new TextBox { Text = m.Config.Str(f.Key, ""), AcceptsReturn = true, MinHeight = 60, Width = 460, HorizontalAlignment = HorizontalAlignment.Left, FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"), TextWrapping = TextWrapping.Wrap };
                command.LostFocus += (_, _) =>
                {
                    // Only an actual edit counts: leaving an imported command untouched keeps it
                    // waiting for approval.
                    if (command.Text == m.Config.Str("command", "")) return;
                    // Always writes the "command" key whatever f.Key is, then copies the same text
                    // into approvedCommand, so after a hand edit the two values are equal.
                    m.Set("command", command.Text);
                    m.Set("approvedCommand", command.Text); // edited by hand in the inspector: treated as your own
                };
                editor = command;
                break;
            default:
                // Plain text up to 2000 characters. It is written on every loss of focus, even
                // when unchanged.
                var text = new TextBox { Text = m.Config.Str(f.Key, ""), Width = 360, HorizontalAlignment = HorizontalAlignment.Left, MaxLength = 2000 };
                text.LostFocus += (_, _) => m.Set(f.Key, text.Text);
                editor = text;
                break;
        }
        var stack = new StackPanel();
        stack.Children.Add(label);
        stack.Children.Add(editor);
        // Only fields other than Bool reach this point, so only they can show a hint.
        if (f.Hint is not null) stack.Children.Add(new TextBlock { Text = f.Hint, FontSize = 11, Opacity = 0.6, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left });
        return stack;
    }

    // ---------------------------------------------------------------- organizer

    /// <summary>New moves, and their Undo buttons, appear while the Auto-Organize page is open.</summary>
    private void RenderOrganizerIfShown()
    {
        // Checks the sidebar selection, not the page's content. Organizer log events therefore
        // redraw only while Auto-Organize is the selected section.
        if ((_nav.SelectedItem as ListBoxItem)?.Tag is StudioSection.Organizer) Render(StudioSection.Organizer);
    }

    /// <summary>
    /// Builds the run button, the template picker, one card per rule and the recent-moves log, all
    /// from current settings and organizer state.
    /// </summary>
    private UIElement Organizer()
    {
        var page = Page(
            H1("Auto-Organize"),
            P("Rules watch a folder and move matching files somewhere tidier once they've finished copying. Every move is logged below and can be undone. Zones only show files; rules move them.")
        );

        // Shows the result kept from the last run, so it reappears after rebuilds.
        var result = new TextBlock { Text = _organizerResult, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        // The async handler awaits the run. Without an organizer service it counts 0 moved.
        page.Children.Add(Row(Btn("Run All Rules Now", async () =>
        {
            var moved = await (OrganizerService.Instance?.RunNow() ?? Task.FromResult(0));
            // The moves have re-rendered the page by now, so the text goes to the page shown.
            _organizerResult = $"Moved {moved} file{(moved == 1 ? "" : "s")}";
            // If the user has left the page, the text waits in the field for the next visit.
            RenderOrganizerIfShown();
        }, true), result));

        // The box isn't editable, so the disabled first item below serves as the prompt.
        var add = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left, Text = "Add a rule from a template…", IsEditable = false };
        add.Items.Add(new ComboBoxItem { Content = "Add a rule…", IsEnabled = false });
        foreach (var t in OrganizerService.Templates) add.Items.Add(new ComboBoxItem { Content = t.Name, Tag = t });
        // Selecting the prompt before the handler is attached means building the page adds no
        // rule.
        add.SelectedIndex = 0;
        add.SelectionChanged += (_, _) =>
        {
            if (add.SelectedItem is ComboBoxItem item && item.Tag is OrganizerRule t)
            {
                // Builds a new enabled rule from the template's name, paths and match values,
                // saves it, reloads the organizer and re-renders. The re-render also resets the
                // picker to its prompt.
                S.Rules.Add(new OrganizerRule { Name = t.Name, Enabled = true, SourcePath = t.SourcePath, DestinationPath = t.DestinationPath, Match = new FileMatch(t.Match.Kinds, t.Match.Extensions, t.Match.NameContains) });
                State.SettingsChanged("Rules");
                OrganizerService.Instance?.Reload();
                Render(StudioSection.Organizer);
            }
        };
        page.Children.Add(add);

        // Each rule gets a card with an enable box, a Delete button and a one-line summary.
        foreach (var rule in S.Rules.ToList())
        {
            var card = new Border
            {
                Padding = new Thickness(14), Margin = new Thickness(0, 12, 0, 0), CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
            };
            var stack = new StackPanel();
            // Toggling a rule saves and reloads the organizer without re-rendering. Delete also
            // re-renders so the card disappears.
            stack.Children.Add(Row(Check(rule.Name, rule.Enabled, v => { rule.Enabled = v; State.SettingsChanged("Rules"); OrganizerService.Instance?.Reload(); }), Btn("Delete", () => { S.Rules.Remove(rule); State.SettingsChanged("Rules"); OrganizerService.Instance?.Reload(); Render(StudioSection.Organizer); })));
            // The summary names the rule's kinds only; extensions and name filters aren't shown.
            stack.Children.Add(new TextBlock
            {
                Text = $"Watch {rule.SourcePath}  →  move {string.Join(", ", rule.Match.Kinds.Select(k => FileKinds.Title(k)))} to {rule.DestinationPath}",
                Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
            });
            card.Child = stack;
            page.Children.Add(card);
        }

        // Without an organizer service the log is empty and the Recent Moves section is left out.
        var log = OrganizerService.Instance?.Log ?? new List<OrganizerService.Move>();
        if (log.Count > 0)
        {
            page.Children.Add(H2("Recent Moves"));
            // At most 30 entries, in the log's own order, each with its own Undo.
            foreach (var move in log.Take(30).ToList())
            {
                // The file name and destination folder both come from move.To.
                page.Children.Add(Row(
                    new TextBlock { Text = $"{System.IO.Path.GetFileName(move.To)}  →  {System.IO.Path.GetDirectoryName(move.To)}", Width = 520, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
                    Btn("Undo", () => { OrganizerService.Instance?.Undo(move); Render(StudioSection.Organizer); })));
            }
        }
        return page;
    }

    // ---------------------------------------------------------------- appearance

    private UIElement Appearance()
    {
        // Theme swatches first, then per-setting editors that change S.Theme in place.
        var page = Page(H1("Appearance"), H2("Themes"));

        var wrap = new WrapPanel();
        // One swatch per preset. A border of thickness 3 marks the preset whose name matches the
        // current theme.
        foreach (var theme in Theme.Presets)
        {
            // Swatch background: a gradient theme draws its two colors at 45 degrees, a solid
            // theme uses SolidHex, and others get a light or dark neutral by appearance.
            var b = new Button
            {
                Width = 110, Height = 72, Margin = new Thickness(0, 0, 10, 10),
                BorderThickness = new Thickness(S.Theme.Name == theme.Name ? 3 : 1),
                BorderBrush = Ui.Brush(theme.AccentHex),
                Background = theme.Material == "gradient" ? new LinearGradientBrush(Ui.Hex(theme.GradientA), Ui.Hex(theme.GradientB), 45) : Ui.Brush(theme.Material == "solid" ? theme.SolidHex : theme.Appearance == "light" ? "#F2F2F2" : "#1E1E24"),
                Content = new TextBlock { Text = theme.Name, Foreground = theme.Appearance == "light" ? Brushes.Black : Brushes.White, FontWeight = FontWeights.SemiBold },
            };
            // The preset is cloned before it is assigned, and the page re-renders so the highlight
            // moves to the new theme.
            b.Click += (_, _) => { S.Theme = theme.Clone(); ThemeChanged(); Render(StudioSection.Appearance); };
            wrap.Children.Add(b);
        }
        page.Children.Add(wrap);
        page.Children.Add(H2("Style"));

        // The style editors don't re-render the page; only open widgets are updated, through
        // ThemeChanged.
        page.Children.Add(Labeled("Accent color (#RRGGBB)", HexBox(S.Theme.AccentHex, v => { S.Theme.AccentHex = v; ThemeChanged(); })));
        // Corner radius ranges from 0 to 36, padding from 6 to 24, and opacity from 0.3 to 1.
        page.Children.Add(Labeled("Corner radius", SliderFor(S.Theme.CornerRadius, 0, 36, v => { S.Theme.CornerRadius = v; ThemeChanged(); })));
        page.Children.Add(Labeled("Padding", SliderFor(S.Theme.Padding, 6, 24, v => { S.Theme.Padding = v; ThemeChanged(); })));
        page.Children.Add(Labeled("Widget opacity", SliderFor(S.Theme.Opacity, 0.3, 1, v => { S.Theme.Opacity = v; ThemeChanged(); })));
        page.Children.Add(Check("Shadow", S.Theme.Shadow, v => { S.Theme.Shadow = v; ThemeChanged(); }));
        page.Children.Add(Check("Hairline border", S.Theme.Border, v => { S.Theme.Border = v; ThemeChanged(); }));
        return page;
    }

    /// <summary>
    /// Saves under the "Theme" tag, then calls ApplyTheme on every open WidgetWindow so the change
    /// shows at once.
    /// </summary>
    private static void ThemeChanged()
    {
        State.SettingsChanged("Theme");
        foreach (Window w in Application.Current.Windows) if (w is WidgetWindow ww) ww.ApplyTheme();
    }

    private static UIElement Labeled(string label, UIElement editor)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = label, Opacity = 0.8, Margin = new Thickness(0, 8, 0, 2) });
        p.Children.Add(editor);
        return p;
    }

    /// <summary>
    /// Accepts only "#RRGGBB"; anything else is reverted on loss of focus.
    /// </summary>
    private static TextBox HexBox(string value, Action<string> set)
    {
        var tb = new TextBox { Text = value, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, MaxLength = 7 };
        // value is captured by the lambda and updated on each accepted entry, so a later revert
        // restores the last good color rather than the original.
        tb.LostFocus += (_, _) =>
        {
            var text = tb.Text.Trim().ToUpperInvariant();
            // Input is trimmed and upper-cased, so " #1a2b3c" becomes "#1A2B3C". "123456" or
            // "#12G456" is not stored, and the box shows the last stored value again.
            if (text.Length == 7 && text[0] == '#' && text.Skip(1).All(System.Uri.IsHexDigit)) { set(text); value = text; }
            else tb.Text = value;
        };
        return tb;
    }

    /// <summary>
    /// Reports every change, rounded to two decimals; callers may round further.
    /// </summary>
    private static Slider SliderFor(double value, double min, double max, Action<double> set)
    {
        var s = new Slider { Minimum = min, Maximum = max, Value = value, Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
        s.ValueChanged += (_, e) => set(Math.Round(e.NewValue, 2));
        return s;
    }

    // ---------------------------------------------------------------- profiles

    private UIElement Profiles()
    {
        // Lists the profiles and offers creating a new one. Every action re-renders the page.
        var page = Page(H1("Profiles"), P("Each profile is a complete desktop layout. Switch from the tray icon in one click, like Work vs. Gaming."));
        foreach (var profile in S.Profiles.ToList())
        {
            // The active profile is the one whose Id equals ActiveProfileId.
            var active = profile.Id == S.ActiveProfileId;
            // The active profile gets no buttons. Delete is also withheld when only one profile
            // exists, so the last or active profile can't be removed here.
            page.Children.Add(Row(
                new TextBlock { Text = profile.Name + (active ? "   (active)" : ""), Width = 260, VerticalAlignment = VerticalAlignment.Center, FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal },
                active ? new TextBlock() : Btn("Switch", () => { State.SwitchProfile(profile.Id); Render(StudioSection.Profiles); }),
                S.Profiles.Count < 2 || active ? new TextBlock() : Btn("Delete", () => { S.Profiles.Remove(profile); State.SettingsChanged("Profiles"); Render(StudioSection.Profiles); })));
        }
        // Names are capped at 60 characters.
        var name = new TextBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left, MaxLength = 60 };
        page.Children.Add(H2("New Profile"));
        page.Children.Add(name);
        // Blank or space-only names are ignored and names are trimmed. The two buttons differ only
        // in AddProfile's second argument.
        page.Children.Add(Row(Btn("Create Empty", () => { if (name.Text.Trim().Length > 0) { State.AddProfile(name.Text.Trim(), false); Render(StudioSection.Profiles); } }),
                                            Btn("Duplicate Current Layout", () => { if (name.Text.Trim().Length > 0) { State.AddProfile(name.Text.Trim(), true); Render(StudioSection.Profiles); } })));
        return page;
    }

    // ---------------------------------------------------------------- privacy

    private UIElement Privacy()
    {
        // Privacy text, the network switch, one block per disclosure, and the data export, import,
        // erase and uninstall actions.
        var page = Page(H1("Privacy"),
            P("SyveTix has no account, no analytics, no tracking and no servers of its own. Your layout, notes and settings are stored only on this PC, readable only by your Windows user."),
            Check("Allow internet access for widgets", S.AllowNetwork, v => { S.AllowNetwork = v; State.SettingsChanged("Privacy"); }),
            P("When off, nothing leaves this PC: weather, crypto and web widgets stop loading."),
            H2("What leaves your PC, and only when you use it"));
        // Each disclosure shows its service, what it sends and when.
        foreach (var d in Core.Privacy.Disclosures)
        {
            var box = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
            page.Children.Add(box);
            box.Children.Add(new TextBlock { Text = d.Service, FontWeight = FontWeights.SemiBold });
            box.Children.Add(new TextBlock { Text = "Sends: " + d.Sends, TextWrapping = TextWrapping.Wrap });
            box.Children.Add(new TextBlock { Text = d.When, Opacity = 0.6, FontSize = 12 });
        }
        page.Children.Add(H2("Your data"));
        page.Children.Add(Row(Btn("Export Layout…", () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "SyveTix Layout.json", Filter = "JSON|*.json" };
            // State.SaveNow runs before Export writes S to the chosen file.
            if (dialog.ShowDialog() == true) { State.SaveNow(); State.Store.Export(S, dialog.FileName); }
        }), Btn("Import Layout…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "JSON|*.json" };
            // Cancelling the dialog does nothing.
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Only the I/O, invalid-data, JSON and access exceptions listed below are caught
                // and reported; any other exception propagates.
                State.Import(dialog.FileName);
                MessageBox.Show("Imported. Organizer rules are off and script commands need your approval before they run.", "SyveTix");
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException)
            {
                // The exception message is appended to the error text.
                MessageBox.Show("That file isn't a valid SyveTix layout.\n\n" + ex.Message, "SyveTix");
            }
        }), Btn("Show Data Folder", () => System.Diagnostics.Process.Start("explorer.exe", "\"" + State.Store.Folder + "\""))));
        // Order matters: the startup entry is removed and Explorer's icons return before the
        // widgets close. The data is erased next, and the app quits last.
        page.Children.Add(Btn("Erase All Data and Quit…", () =>
        {
            var answer = MessageBox.Show(
                "This deletes your layouts, notes, to-dos, backups and web widget data, shows Explorer's desktop icons again and removes the start-with-Windows entry. Files on your Desktop are not touched.\n\nThis can't be undone.",
                "Erase all SyveTix data?", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Anything but OK, including closing the box, cancels.
            if (answer != MessageBoxResult.OK) return;
            StartWithWindows.Enabled = false;
            DesktopIcons.Show();
            // ToList takes a snapshot first, because closing windows changes Application.Windows
            // during the loop.
            foreach (var w in Application.Current.Windows.Cast<Window>().ToList()) if (w is WidgetWindow) w.Close();
            State.Store.EraseAll();
            Application.Current.Shutdown();
        }));
        // Same steps as Erase, then schedules removal of the program folder before quitting.
        page.Children.Add(Btn("Uninstall SyveTix…", () =>
        {
            var answer = MessageBox.Show(
                "This erases all SyveTix data (as above), shows Explorer's desktop icons again, removes the start-with-Windows entry and deletes the SyveTix program folder after it quits. Files on your Desktop are not touched.",
                "Uninstall SyveTix?", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK) return;
            StartWithWindows.Enabled = false;
            DesktopIcons.Show();
            foreach (var w in Application.Current.Windows.Cast<Window>().ToList()) if (w is WidgetWindow) w.Close();
            State.Store.EraseAll();
            // If scheduling fails, the data is already erased, so the program folder is opened for
            // the user to delete.
            if (!Uninstaller.ScheduleFolderRemoval())
            {
                MessageBox.Show("Your data is erased. Delete the SyveTix folder that opens next to finish.", "SyveTix");
                // The trailing backslash is trimmed because a backslash right before the closing
                // quote would escape it in Windows command-line parsing.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + AppContext.BaseDirectory.TrimEnd('\\') + "\"");
            }
            Application.Current.Shutdown();
        }));
        return page;
    }

    // ---------------------------------------------------------------- general

    private UIElement General() => Page(
        H1("General"),
        Check("Start SyveTix with Windows", StartWithWindows.Enabled, v => StartWithWindows.Enabled = v),
        H2("Desktop"),
        Check("Zones replace Explorer's desktop icons", S.ZonesReplaceIcons, v => { S.ZonesReplaceIcons = v; State.SettingsChanged(nameof(S.ZonesReplaceIcons)); }),
        P("Explorer's own icons are hidden while SyveTix runs, so every file appears once, inside its zone. Files no zone claims go to an Other Files zone, added automatically. Nothing on disk changes: quit SyveTix and the icons come back."),
        Check("Show Explorer's icons again when SyveTix quits", S.RestoreIconsOnQuit, v => { S.RestoreIconsOnQuit = v; State.SettingsChanged("General"); }),
        Check("Show move and resize handles on hover", S.HoverHandles, v => { S.HoverHandles = v; State.SettingsChanged("General"); }),
        Btn("Arrange All Zones", State.ArrangeZones),
        H2("Layout"),
        Check("Snap to grid", S.SnapToGrid, v => { S.SnapToGrid = v; State.SettingsChanged("General"); }),
        Labeled("Grid size", SliderFor(S.GridSize, 5, 40, v => { S.GridSize = Math.Round(v); State.SettingsChanged("General"); })),
        H2("Performance"),
        P($"Memory in use: {System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64 / 1048576} MB · Widgets on screen: {State.Widgets.Count(w => !w.Hidden)}"),
        P("Widgets pause while the screen is locked. Web widgets each run a WebView2 process, so they cost the most."));
}
