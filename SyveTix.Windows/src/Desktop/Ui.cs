using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyveTix.Core;

namespace SyveTix.Windows.Desktop;

/// <summary>A widget's own look, as WidgetWindow reads it from the config; empty strings mean "the theme's".</summary>
public sealed record WidgetModelView(string Material, string TintHex, double TintOpacity, string GradA, string GradB);

/// <summary>Colours, brushes and the small building blocks every widget draws with.</summary>
public static class Ui
{
    public static SolidColorBrush Brush(string hex, double opacity = 1)
    {
        var b = new SolidColorBrush(Hex(hex)) { Opacity = opacity };
        b.Freeze();
        return b;
    }

    /// <summary>#RRGGBB or #AARRGGBB. Colours come from config the user types, so anything else is grey, never a throw.</summary>
    public static Color Hex(string hex)
    {
        var s = hex.Trim().TrimStart('#');
        if (s.Length is 6 or 8 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
        {
            if (s.Length == 6) v |= 0xFF000000;
            return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
        return Colors.Gray;
    }

    /// <summary>
    /// The card's fill: the widget's material when it has one, else the theme's. The translucent
    /// materials (glass, frosted, dark) rise in strength and are tinted by the widget's tint, else the theme's.
    /// </summary>
    public static Brush Background(Theme theme, WidgetModelView w)
    {
        var material = w.Material.Length > 0 ? w.Material : theme.Material;
        switch (material)
        {
            case "solid": return Brush(theme.SolidHex);
            case "clear": return Brushes.Transparent;
            case "gradient":
                var g = new LinearGradientBrush(Hex(w.GradA.Length > 0 ? w.GradA : theme.GradientA), Hex(w.GradB.Length > 0 ? w.GradB : theme.GradientB), 45);
                g.Freeze();
                return g;
        }
        var strength = material switch { "frosted" => 0.62, "dark" => 0.78, _ => 0.38 };
        var (tintHex, tintOpacity) = w.TintHex.Length > 0 ? (w.TintHex, w.TintOpacity) : (theme.TintHex, theme.TintOpacity);
        var neutral = material == "dark" || IsDark(theme) ? Color.FromRgb(0x14, 0x14, 0x18) : Color.FromRgb(0xF8, 0xF8, 0xFA);
        var tint = Hex(tintHex);
        var t = Math.Clamp(tintOpacity, 0, 1);
        byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
        var fill = new SolidColorBrush(Color.FromArgb((byte)(strength * 255), Mix(neutral.R, tint.R), Mix(neutral.G, tint.G), Mix(neutral.B, tint.B)));
        fill.Freeze();
        return fill;
    }

    public static bool IsDark(Theme theme) => theme.Appearance != "light";

    public static Brush Foreground(Theme theme) => Brush(IsDark(theme) ? "#FFFFFF" : "#1D1D1F");

    /// <summary>Dimmer text for details and captions.</summary>
    public static Brush Secondary(Theme theme) => Brush(IsDark(theme) ? "#FFFFFF" : "#1D1D1F", 0.6);

    public static Brush Accent(Theme theme) => Brush(theme.AccentHex);

    public static FontFamily Font(Theme theme) => new(theme.Font switch
    {
        "serif" => "Georgia",
        "mono" => "Cascadia Mono, Consolas",
        "rounded" => "Segoe UI Variable Display, Segoe UI",
        _ => "Segoe UI Variable Text, Segoe UI",
    });

    /// <summary>A null foreground keeps the colour the widget window hands down.</summary>
    public static TextBlock Text(string text, double size, FontWeight? weight = null, Brush? foreground = null)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal };
        if (foreground is not null) t.Foreground = foreground;
        return t;
    }

    /// <summary>A widget's small bold heading.</summary>
    public static TextBlock Title(string text, Theme theme)
    {
        var t = Text(text, 12, FontWeights.Bold, Secondary(theme));
        t.Margin = new Thickness(0, 0, 0, 4);
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    private static readonly ControlTemplate Flat = FlatTemplate();

    private static ControlTemplate FlatTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        template.Seal();
        return template;
    }

    /// <summary>
    /// A borderless button. Without the default style its text takes the widget's own colour
    /// instead of the system's black.
    /// </summary>
    public static Button FlatButton(string label, Action action, double size)
    {
        var b = new Button
        {
            Content = label, FontSize = size, Template = Flat, OverridesDefaultStyle = true,
            Background = Brush("#808080", 0.18), Padding = new Thickness(size * 0.7, size * 0.3, size * 0.7, size * 0.3),
            Cursor = Cursors.Hand, Focusable = false,
        };
        b.Click += (_, _) => action();
        return b;
    }
}
