// Replacement for MaterialDesignThemes' Card (package not served): a raised surface with rounded
// corners around one child.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MaterialDesignThemes.Wpf;

public class Card : Border
{
    public static readonly DependencyProperty UniformCornerRadiusProperty = DependencyProperty.Register(
        nameof(UniformCornerRadius), typeof(double), typeof(Card),
        new PropertyMetadata(2.0, (d, e) => ((Card)d).CornerRadius = new CornerRadius((double)e.NewValue)));

    public Card()
    {
        // Fixed white, unlike the library's theme-driven card background.
        Background = Brushes.White;
        CornerRadius = new CornerRadius(UniformCornerRadius);
        Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.3 };
    }

    public double UniformCornerRadius
    {
        get => (double)GetValue(UniformCornerRadiusProperty);
        set => SetValue(UniformCornerRadiusProperty, value);
    }
}
