/*
 * Shows one widget as a frameless, transparent tool window that has no taskbar button. Its content
 * sits over a background-image layer, with a grab capsule, a resize corner and an edit-mode
 * overlay layered on top. The constructor builds this tree and subscribes to model, config and
 * app-state changes, and it removes those subscriptions when the window closes. Once the native
 * handle exists, the window gets tool-window styling, an owner, and a message hook that pins
 * non-floating widgets to the bottom of the z-order. Geometry flows from model to window through
 * ApplyFrame and ToWindow, and back through CommitFrame and ToModel after a drag or resize.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Studio;
using Rect = SyveTix.Core.Rect;

namespace SyveTix.Windows.Desktop;

/// <summary>macOS makeDesktopWindow: frameless, transparent, no shadow, always away from normal windows.</summary>
public sealed class WidgetWindow : Window
{
    public WidgetModel Model { get; }
    /// <summary>
    /// The display key this widget is mirrored onto; when it resolves to an area, frames are mapped
    /// between displays in both directions.
    /// </summary>
    public string? MirrorOn { get; }
    private readonly Border _card = new();
    private readonly Grid _root = new();
    private readonly Grid _inner = new();
    private readonly Border _imageLayer = new() { IsHitTestVisible = false, ClipToBounds = true };
    private readonly Border _editOverlay;
    private readonly Border _grab;
    private readonly Thumb _resize;
    /// <summary>
    /// Stays zero until OnSourceInitialized runs, so ApplyFlags and ApplyLevel return early if they
    /// are called earlier.
    /// </summary>
    private IntPtr _hwnd;
    public IntPtr Hwnd => _hwnd;
    /// <summary>
    /// True while CommitFrame writes Model.Frame, so OnModelChanged does not re-apply the frame the
    /// window has just set.
    /// </summary>
    private bool _applyingFrame;
    /// <summary>
    /// The last image cache key; ApplyImage decodes again only when this key changes.
    /// </summary>
    private string? _imageKey;

    public WidgetWindow(WidgetModel model, FrameworkElement content, string? mirrorOn = null)
    {
        Model = model; MirrorOn = mirrorOn;
        // Frameless + no system chrome.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Showing the widget does not take focus from the active window.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Manual;
        UseLayoutRounding = true;
        // Sets the window geometry from the model before any content exists.
        ApplyFrame();

        // The image layer is added first, so it draws beneath the widget content in the grid.
        _inner.Children.Add(_imageLayer);
        _inner.Children.Add(content);
        _card.Child = _inner;
        _root.Children.Add(_card);

        // Macos: a small capsule sits INSIDE the top edge (matching margin),
        // so the content keeps its own spacing above and the
        // grab handle never covers the artwork.
        _grab = new Border
        {
            Width = 40, Height = 6, CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Background = Ui.Brush("#808080", 0.75), Cursor = Cursors.SizeAll, Visibility = Visibility.Collapsed,
            ToolTip = "Drag to move",
        };
        // The press is marked handled so it stops bubbling once DragMove has run.
        _grab.MouseLeftButtonDown += (_, e) => { BeginMove(); e.Handled = true; };
        _root.Children.Add(_grab);

        // Voice Memos-style resize corner at the outer edge.
        _resize = new Thumb
        {
            Width = 16, Height = 16, Cursor = Cursors.SizeNWSE,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 3, 3), Visibility = Visibility.Collapsed, Opacity = 0.7, ToolTip = "Drag to resize",
        };
        _resize.DragDelta += OnResize;
        // DragDelta only resizes the window live; the snapped, clamped frame is committed to the
        // model once, when the drag ends.
        _resize.DragCompleted += (_, _) => CommitFrame();
        _root.Children.Add(_resize);

        _editOverlay = new Border
        {
            BorderThickness = new Thickness(2), Background = Ui.Brush("#0A84FF", 0.08),
            Cursor = Cursors.SizeAll, BorderBrush = new DrawingBrush(), Visibility = Visibility.Collapsed,
        };
        _editOverlay.MouseLeftButtonDown += (_, e) => { BeginMove(); e.Handled = true; };
        _root.Children.Add(_editOverlay);
        // The resize thumb is raised above the edit overlay, which is added after it, so in edit
        // mode the corner resizes instead of starting a move.
        Panel.SetZIndex(_resize, 10);
        Content = _root;

        ApplyTheme();
        // Context menu is the *complete* macOS widget menu and is rebuilt fresh each time it opens, so
        // checkmarks always reflect actual state.
        ContextMenu = BuildMenu();
        MouseEnter += (_, _) => UpdateHandles(true);
        MouseLeave += (_, _) => UpdateHandles(false);

        Model.PropertyChanged += OnModelChanged;
        // Kept in a local variable so the same delegate instance can be removed in Closed.
        Action<string> onConfig = key =>
        {
            if (key == "floating") ApplyLevel();
            if (key is "clickThrough" or "private") ApplyFlags();
            if (key is "material" or "tintHex" or "bgImage" or "tintOpacity" or "gradA" or "gradB" or "bgDim" or "bgBlur") ApplyTheme();
        };
        Model.ConfigChanged += onConfig;
        AppState.Current.PropertyChanged += OnStateChanged;
        // AppState.Current and the model can outlive this window; unsubscribing keeps the closed
        // window from being held and updated.
        Closed += (_, _) => { AppState.Current.PropertyChanged -= OnStateChanged; Model.PropertyChanged -= OnModelChanged; Model.ConfigChanged -= onConfig; };
    }

    /// <summary>
    /// Only Frame changes are acted on here, and they are skipped while CommitFrame is writing its
    /// own result.
    /// </summary>
    private void OnModelChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(WidgetModel.Frame) && !_applyingFrame) ApplyFrame(); }

    private void OnStateChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Edit mode changes overlay and handle visibility, and it also changes click-through,
        // which is suspended while editing.
        if (e.PropertyName == nameof(AppState.IsEditing)) { UpdateHandles(IsMouseOver); ApplyFlags(); }
        if (e.PropertyName is "Theme" or nameof(AppState.Settings)) ApplyTheme();
    }

    // MARK: Level (below normal windows => always visible)

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        var ex = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE);
        // TOOLWINDOW, remove APPWINDOW.
        Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, (ex | Native.WS_EX_TOOLWINDOW) & ~Native.WS_EX_APPWINDOW);
        var pm = Native.Progman();
        // GWL_HWNDPARENT sets the window's owner; it is changed only when Native.Progman returns a
        // non-zero handle.
        if (pm != IntPtr.Zero) Native.SetWindowLongPtr(_hwnd, Native.GWL_HWNDPARENT, pm);
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
        ApplyLevel();
        ApplyFlags();
    }

    private void ApplyFlags()
    {
        if (_hwnd == IntPtr.Zero) return;
        // Edit mode overrides click-through, so a click-through widget can still be dragged while
        // the layout is being edited.
        bool click = Model.Config.Bool("clickThrough") && !AppState.Current.IsEditing;
        var ex = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE);
        // Enabling click-through adds both WS_EX_TRANSPARENT and WS_EX_LAYERED, but disabling it
        // clears only WS_EX_TRANSPARENT.
        var next = click ? ex | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED : ex & ~Native.WS_EX_TRANSPARENT;
        if (next != ex) Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, next);
        // "private" excludes the window from screen capture; otherwise normal capture is restored
        // each time.
        Native.SetWindowDisplayAffinity(_hwnd, Model.Config.Bool("private")
            ? Native.WDA_EXCLUDEFROMCAPTURE : Native.WDA_NONE);
    }

    // Keep desktop widgets under all normal windows when not floating, including after app activation/focus changes.
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // On every pending position change of a non-floating widget, the insert-after handle is
        // rewritten to HWND_BOTTOM, so activation cannot lift it above normal windows; handled
        // stays false so default processing continues.
        if (msg == Native.WM_WINDOWPOSCHANGING && !Model.Config.Bool("floating", false))
        {
            var wp = Marshal.PtrToStructure<Native.WINDOWPOS>(lParam);
            wp.hwndInsertAfter = Native.HWND_BOTTOM;
            Marshal.StructureToPtr(wp, lParam, false);
        }
        return IntPtr.Zero;
    }

    private void ApplyLevel()
    {
        if (_hwnd == IntPtr.Zero) return;
        bool floating = Model.Config.Bool("floating", false);
        // The WPF Topmost flag is kept in step with the native z-order call that follows.
        Topmost = floating;
        Native.SetWindowPos(_hwnd, floating ? Native.HWND_TOPMOST : Native.HWND_BOTTOM,
            0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    // MARK: Frame (model -> DIPs, cross-display mirroring applied here)

    private void ApplyFrame()
    {
        var wnd = ToWindow(Model.Frame);
        Left = wnd.X; Top = wnd.Y; Width = wnd.W; Height = wnd.H;
    }

    private Rect ToWindow(Rect f)
    {
        // Mirrored widget on its host display => the host's layout mapped onto the active display.
        if (MirrorOn != null && Displays.Area(MirrorOn) is Rect host)
            return DisplayLayout.Map(f, Displays.Containing(f).Bounds, host);
        return f;
    }

    private Rect ToModel(Rect w)
    {
        // The reverse mapping uses the display that contains the current Model.Frame, because
        // CommitFrame calls this before the model is updated.
        if (MirrorOn != null && Displays.Area(MirrorOn) is Rect host)
            return DisplayLayout.Map(w, host, Displays.Containing(Model.Frame).Bounds);
        return w;
    }

    /// <summary>External frame change (display layout reposition): re-apply the window geometry.</summary>
    public void Reposition() => ApplyFrame();

    public void ApplyTheme()
    {
        var theme = AppState.Current.Settings.Theme;
        var config = Model.Config;
        var material = new WidgetModelView(
            config.Str("material"), config.Str("tintHex"),
            config.Clamped("tintOpacity", 0.45, 0, 1),
            config.Str("gradA"), config.Str("gradB"));

        _card.Background = Ui.Background(theme, material);
        _card.CornerRadius = new CornerRadius(theme.CornerRadius);
        // A 1-unit border appears only when the theme enables borders and the effective material
        // is not "clear"; the widget's own material counts when it is non-empty, otherwise the
        // theme's does.
        _card.BorderThickness = new Thickness(theme.Border && (material.Material.Length > 0 ? material.Material : theme.Material) != "clear" ? 1 : 0);
        _card.BorderBrush = Ui.Brush(Ui.IsDark(theme) ? "#FFFFFF" : "#000000", 0.12);
        // These kinds draw edge to edge, with no theme padding.
        _card.Padding = new Thickness((Model.Kind is WidgetKind.NowPlaying or WidgetKind.Notes or WidgetKind.Zone) ? 0 : theme.Padding);
        _card.ClipToBounds = true; // artwork background is cropped to the macOS-style rounded card
        _card.Effect = theme.Shadow ? new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.28 } : null;
        Opacity = theme.Opacity;
        TextElement.SetForeground(_root, Ui.Foreground(theme));
        TextElement.SetFontFamily(_root, Ui.Font(theme));
        _editOverlay.CornerRadius = new CornerRadius(theme.CornerRadius);
        _editOverlay.BorderBrush = Ui.Accent(theme);
        // Runs last because ApplyImage reads the card padding that was just set.
        ApplyImage();
    }

    /// <summary>The background image: Aspect-Fill (centre-cropped) + blur + dim within the
    /// widget area. Decodes once per file/pixel-size and freezes, so the layered desktop can afford a
    /// widget per wallpaper/photo; a missing/unsupported file is a silent fallback to the normal material.</summary>
    private void ApplyImage()
    {
        var c = Model.Config;
        string path = c.Str("bgImage");
        double blur = c.Clamped("bgBlur", 0, 0, 30), dim = c.Clamped("bgDim", 0.25, 0, 0.8);
        // The last part is a size bucket: (int) applies to the longer side before integer
        // division, so 250×180 gives 2 and 320×180 gives 3.
        string key = $"{path}|{blur}|{dim}|{(int)Math.Max(Width, Height) / 100}";
        // The negative margin cancels the card padding so the image fills the whole card; it is
        // set before the cache check so padding changes apply even on a cache hit.
        _imageLayer.Margin = new Thickness(-_card.Padding.Left, -_card.Padding.Top, -_card.Padding.Right, -_card.Padding.Bottom);
        if (key == _imageKey) return;
        _imageKey = key;
        if (path.Length == 0 || !System.IO.File.Exists(path)) { _imageLayer.Child = null; return; }
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            // Decodes at twice the longer side, clamped to 64–4096; 250×180 decodes 500 pixels
            // wide, and setting only the width keeps the aspect ratio.
            bmp.DecodePixelWidth = (int)Math.Clamp(Math.Max(Width, Height) * 2.0, 64, 4096); // fill (crop), bounded by the longer side
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bmp.EndInit();
            bmp.Freeze();
            var host = new Grid();
            host.Children.Add(new Image { Source = bmp, Stretch = System.Windows.Media.Stretch.UniformToFill,
                Effect = blur > 0 ? new BlurEffect { Radius = blur * 1.5 } : null });
            // The dim fraction becomes black overlay alpha: the default 0.25 gives 63.75, which
            // truncates to 63.
            host.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb((byte)(dim * 255), 0, 0, 0)) });
            _imageLayer.Child = host;
        }
        catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException or UriFormatException or UnauthorizedAccessException or ArgumentException)
        { _imageLayer.Child = null; } // documented silent fallback
    }

    private void UpdateHandles(bool hover)
    {
        var app = AppState.Current;
        bool locked = Model.Config.Bool("locked");
        _editOverlay.Visibility = app.IsEditing ? Visibility.Visible : Visibility.Collapsed;
        // Hover handles appear only outside edit mode.
        bool hovering = !app.IsEditing && hover;
        bool showGrab = hovering && app.Settings.HoverHandles && !locked;
        // Zones never show the grab capsule.
        _grab.Visibility = showGrab && Model.Kind != WidgetKind.Zone ? Visibility.Visible : Visibility.Collapsed;
        // The resize corner shows under the same hover conditions as the grab, and also throughout
        // edit mode unless the widget is locked.
        _resize.Visibility = showGrab || (app.IsEditing && !locked) ? Visibility.Visible : Visibility.Collapsed;
    }

    // Press-drag from anywhere on the widget repositions it - but `locked` wins.
    public void BeginMove()
    {
        if (Model.Config.Bool("locked")) return;
        // DragMove returns when the mouse is released and throws InvalidOperationException if the
        // left button is not down; in that case nothing is committed.
        try { DragMove(); } catch (InvalidOperationException) { return; }
        CommitFrame();
    }

    private void OnResize(object sender, DragDeltaEventArgs e)
    {
        var min = WidgetKinds.MinSize(Model.Kind);
        // Enforces only the kind's minimum while dragging; the upper bound is applied in
        // CommitFrame.
        Width = Math.Max(min.Width, Width + e.HorizontalChange);
        Height = Math.Max(min.Height, Height + e.VerticalChange);
    }

    /// <summary>Drop convention: snap to the grid (when enabled), then clamp so the widget fits on screen.</summary>
    private void CommitFrame()
    {
        var settings = AppState.Current.Settings;
        double grid = settings.SnapToGrid ? settings.GridSize : 0;
        // The work area is taken from the screen under the window's centre.
        var wa = WorkAreaFor(new System.Windows.Point(Left + Width / 2, Top + Height / 2));
        var raw = new Rect(Snapper.Grid(Left, grid), Snapper.Grid(Top, grid), Snapper.Grid(Width, grid), Snapper.Grid(Height, grid));
        var min = WidgetKinds.MinSize(Model.Kind);
        // Clamps size between the kind minimum and the work area; Min runs last, so the work area
        // wins if it is smaller than the minimum.
        var sized = raw with { W = Math.Min(Math.Max(raw.W, min.Width), wa.W), H = Math.Min(Math.Max(raw.H, min.Height), wa.H) };
        var dropped = Snapper.Clamp(sized, wa);
        _applyingFrame = true;
        Left = dropped.X; Top = dropped.Y; Width = dropped.W; Height = dropped.H;
        Model.Frame = ToModel(dropped);
        _applyingFrame = false;
        // A widget grown past its size bucket decodes its background image again, sharp.
        ApplyImage();
    }

    private Rect WorkAreaFor(System.Windows.Point centerDip)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Screen works in device pixels, so the DIP centre is scaled; at 1.5× a centre x of 800
        // becomes 1200.
        var p = new System.Drawing.Point((int)(centerDip.X * dpi.DpiScaleX), (int)(centerDip.Y * dpi.DpiScaleY));
        var wa = System.Windows.Forms.Screen.FromPoint(p).WorkingArea;
        // Scales the working area back to DIPs to match Left, Top, Width and Height.
        return new Rect(wa.X / dpi.DpiScaleX, wa.Y / dpi.DpiScaleY, wa.Width / dpi.DpiScaleX, wa.Height / dpi.DpiScaleY);
    }

    // MARK: Context menu (complete widget menu)

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        menu.Opened += (_, _) =>
        {
            // Items are discarded and rebuilt on each open, so headers and check states reflect
            // the current model and edit mode.
            menu.Items.Clear();
            menu.Items.Add(Item($"Configure {Model.DisplayName}…", () => StudioWindow.Show(StudioSection.Desktop, Model)));
            menu.Items.Add(Item(AppState.Current.IsEditing ? "Done Editing Layout" : "Edit Layout",
                () => AppState.Current.IsEditing = !AppState.Current.IsEditing));
            menu.Items.Add(new Separator());
            menu.Items.Add(Check("Keep Above Windows", "floating"));
            menu.Items.Add(Check("Lock Position", "locked"));
            var arrange = new MenuItem { Header = "Arrange" };
            arrange.Items.Add(Item("Bring to Front", () => AppState.Current.BringToFront(Model)));
            arrange.Items.Add(Item("Send to Back", () => AppState.Current.SendToBack(Model)));
            arrange.Items.Add(new Separator());
            arrange.Items.Add(Check("Show on All Displays", "allDisplays"));
            arrange.Items.Add(Check("Click Through", "clickThrough"));
            arrange.Items.Add(Check("Hide in Screen Sharing", "private"));
            menu.Items.Add(arrange);
            menu.Items.Add(Item("Duplicate", () => AppState.Current.Duplicate(Model)));
            menu.Items.Add(Item("Hide", () => Model.Hidden = true));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Remove Widget", () => AppState.Current.Remove(Model)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Quit SyveTix", () => System.Windows.Application.Current.Shutdown()));
        };
        // A placeholder item is needed so the menu can open the first time and build its real
        // items.
        menu.Items.Add(new MenuItem()); // MenuItem required before first open
        return menu;
    }

    internal static MenuItem Item(string header, Action a)
    {
        var i = new MenuItem { Header = header };
        i.Click += (_, _) => a();
        return i;
    }

    private MenuItem Check(string header, string key)
    {
        // IsCheckable flips IsChecked before Click fires, so the handler writes the new state into
        // the config.
        var i = new MenuItem { Header = header, IsCheckable = true, IsChecked = Model.Config.Bool(key) };
        i.Click += (_, _) => Model.Set(key, i.IsChecked);
        return i;
    }
}

internal static class ObjectExtensions
{
    /// <summary>
    /// Runs f on self and returns the same value, so configuration can be chained inside an
    /// expression.
    /// </summary>
    public static T Also<T>(this T self, Action<T> f) { f(self); return self; }
}
