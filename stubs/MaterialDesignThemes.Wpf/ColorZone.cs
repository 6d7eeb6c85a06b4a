// Replacement for MaterialDesignThemes' ColorZone (package not served): a band coloured by its
// mode.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Only two modes here; the library's ColorZoneMode has several more.
/// </summary>
public enum ColorZoneMode
{
    Standard,
    PrimaryMid,
}

public class ColorZone : Border
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode), typeof(ColorZoneMode), typeof(ColorZone),
        new PropertyMetadata(ColorZoneMode.Standard, (d, _) => ((ColorZone)d).ApplyMode()));

    public ColorZone()
    {
        ApplyMode();
    }

    public ColorZoneMode Mode
    {
        get => (ColorZoneMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    private void ApplyMode()
    {
        var primary = Mode == ColorZoneMode.PrimaryMid;
        Background = primary ? new SolidColorBrush(Color.FromRgb(0x3F, 0x51, 0xB5)) : Brushes.White;
        SetValue(TextElement.ForegroundProperty, primary ? Brushes.White : Brushes.Black);
    }
}
