// Replacement for MaterialDesignThemes' ColorZone (package not served): a band coloured by its
// mode, from the application's theme brushes when it defines them.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum ColorZoneMode
{
    Standard,
    PrimaryLight,
    PrimaryMid,
    PrimaryDark,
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
        var (key, fallback) = Mode switch
        {
            ColorZoneMode.PrimaryLight => ("PrimaryHueLightBrush", Color.FromRgb(0x9F, 0xA8, 0xDA)),
            ColorZoneMode.PrimaryMid => ("PrimaryHueMidBrush", Color.FromRgb(0x3F, 0x51, 0xB5)),
            ColorZoneMode.PrimaryDark => ("PrimaryHueDarkBrush", Color.FromRgb(0x30, 0x3F, 0x9F)),
            _ => ("MaterialDesignPaper", Colors.White),
        };
        Background = TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
        SetValue(TextElement.ForegroundProperty, Mode == ColorZoneMode.Standard ? Brushes.Black : Brushes.White);
    }
}
