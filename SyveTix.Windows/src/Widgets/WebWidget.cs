using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SyveTix.Core;
using SyveTix.Windows.App;
using SyveTix.Windows.Desktop;
using static SyveTix.Windows.Desktop.Ui;

namespace SyveTix.Windows.Widgets;

/// <summary>
/// A live web page. The composition control draws into WPF's own visuals: the widget window is
/// layered and transparent, where the window-hosted WebView2 control can't draw.
/// </summary>
public sealed class WebWidget : WidgetBase
{
    private WebView2CompositionControl? _web;
    private Uri? _loaded;

    public WebWidget(WidgetModel m) : base(m) { }

    protected override void OnAttach() => AppState.Current.PropertyChanged += OnPrivacy;
    protected override void OnDetach() { AppState.Current.PropertyChanged -= OnPrivacy; Close(); }

    /// <summary>The Privacy switch can stop or start loading at any time.</summary>
    private void OnPrivacy(object? s, PropertyChangedEventArgs e) { if (e.PropertyName == "Privacy") Rebuild(); }

    /// <summary>Only http and https addresses load.</summary>
    private Uri? Address => Uri.TryCreate(Model.Config.Str("url").Trim(), UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? u : null;

    protected override void Rebuild()
    {
        if (!AppState.Current.Settings.AllowNetwork) { Message("Internet access is off in Privacy settings"); return; }
        if (Address is null) { Message("Set an http or https address in Configure…"); return; }
        if (_web is null) _ = Open(); else Apply();
    }

    private void Message(string text)
    {
        Close();
        Content = Text(text, 12, null, Secondary).Also(t =>
        { t.TextWrapping = TextWrapping.Wrap; t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; });
    }

    /// <summary>The browser's data lives under the store's folder, so Erase All removes it.</summary>
    private async Task Open()
    {
        var web = new WebView2CompositionControl { DefaultBackgroundColor = System.Drawing.Color.Transparent };
        _web = web;
        Content = web;
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Join(AppState.Current.Store.Folder, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (_web == web) Message("This widget needs the Microsoft Edge WebView2 Runtime.");
            return;
        }
        // Detached, switched off or cleared while the browser started.
        catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException or System.Runtime.InteropServices.COMException) { return; }
        if (_web != web) return;
        web.CoreWebView2.NavigationCompleted += (_, _) => InjectCss(web);
        Apply();
    }

    /// <summary>Zoom, then the address if it changed; on the same page a changed style is put in again.</summary>
    private void Apply()
    {
        if (_web?.CoreWebView2 is not { } core || Address is not { } url) return;
        _web.ZoomFactor = Model.Config.Clamped("zoom", 1, 0.4, 1.5);
        if (url == _loaded) { InjectCss(_web); return; }
        _loaded = url;
        core.Navigate(url.AbsoluteUri);
    }

    /// <summary>The custom CSS goes into one style element of ours, replaced rather than added each time.</summary>
    private void InjectCss(WebView2CompositionControl web)
    {
        var css = string.Join("\n", Model.Config.List("css"));
        _ = web.ExecuteScriptAsync("(() => { let s = document.getElementById('syvetix-css'); if (!s) { s = document.createElement('style'); s.id = 'syvetix-css'; document.documentElement.appendChild(s); } s.textContent = "
            + JsonSerializer.Serialize(css) + "; })();");
    }

    private void Close()
    {
        _web?.Dispose();
        _web = null;
        _loaded = null;
    }
}
