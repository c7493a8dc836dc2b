using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RemoteDesktop.Host.Core.Ui;

/// <summary>Glyph Segoe MDL2 Assets yang dipakai jendela host.</summary>
public static class Glyphs
{
    public const string Copy = "\uE8C8";
}

/// <summary>
/// Attached property untuk tombol ikon: <c>Glyph</c> menjadikan glyph itu isi tombol,
/// <c>Spin</c> = true membuatnya terus berputar.
/// </summary>
public static class Icon
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.RegisterAttached(
        "Glyph", typeof(string), typeof(Icon), new PropertyMetadata(null, OnGlyphChanged));

    public static readonly DependencyProperty SpinProperty = DependencyProperty.RegisterAttached(
        "Spin", typeof(bool), typeof(Icon), new PropertyMetadata(false, (d, _) => ApplySpin(d)));

    public static string? GetGlyph(DependencyObject element) => (string?)element.GetValue(GlyphProperty);
    public static void SetGlyph(DependencyObject element, string? value) => element.SetValue(GlyphProperty, value);
    public static bool GetSpin(DependencyObject element) => (bool)element.GetValue(SpinProperty);
    public static void SetSpin(DependencyObject element, bool value) => element.SetValue(SpinProperty, value);

    private static void OnGlyphChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ContentControl control)
            return;
        var glyph = new TextBlock
        {
            Text = (string?)e.NewValue,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(),
        };
        // warna teks tombol itu sendiri, bukan gaya TextBlock jendela
        glyph.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(Control.Foreground)) { Source = control });
        control.Content = glyph;
        ApplySpin(d);
    }

    private static void ApplySpin(DependencyObject d)
    {
        if (d is not ContentControl { Content: TextBlock { RenderTransform: RotateTransform rotate } })
            return;
        rotate.BeginAnimation(RotateTransform.AngleProperty, GetSpin(d)
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }
}
