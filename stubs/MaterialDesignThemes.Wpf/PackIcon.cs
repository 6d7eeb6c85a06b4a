// Replacement for MaterialDesignThemes' PackIcon (package not served): draws the kinds the client
// shows, each a simple shape on a 24x24 grid, in the inherited foreground.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    Bell,
    Bug,
    Cellphone,
    WindowClose,
    WindowMaximize,
    WindowMinimize,
    WindowRestore,
}

public class PackIcon : FrameworkElement
{
    private static readonly Dictionary<PackIconKind, Geometry> Shapes = new()
    {
        [PackIconKind.Bell] = Shape("M12,22A2,2 0 0 0 14,20H10A2,2 0 0 0 12,22M18,16V11A6,6 0 0 0 13,5.1V4H11V5.1A6,6 0 0 0 6,11V16L4,18V19H20V18Z"),
        [PackIconKind.Bug] = Shape("M7,14A5,6 0 1 0 17,14A5,6 0 1 0 7,14ZM9.5,6A2.5,2.5 0 1 0 14.5,6A2.5,2.5 0 1 0 9.5,6ZM2,10H7V11H2ZM17,10H22V11H17ZM2,14H7V15H2ZM17,14H22V15H17ZM3,18H7V19H3ZM17,18H21V19H17Z"),
        [PackIconKind.Cellphone] = Shape("F0M7,2H17V22H7ZM9,4V18H15V4Z"),
        [PackIconKind.WindowClose] = Shape("M5.4,4L12,10.6L18.6,4L20,5.4L13.4,12L20,18.6L18.6,20L12,13.4L5.4,20L4,18.6L10.6,12L4,5.4Z"),
        [PackIconKind.WindowMaximize] = Shape("F0M4,4H20V20H4ZM6,8V18H18V8Z"),
        [PackIconKind.WindowMinimize] = Shape("M4,18H20V20H4Z"),
        [PackIconKind.WindowRestore] = Shape("F0M8,4H20V16H16V14H18V7H10V8H8ZM4,9H16V20H4ZM6,12V18H14V12Z"),
    };

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(PackIcon),
        new FrameworkPropertyMetadata(Brushes.Black,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsNaN(Width) ? 16 : Width, double.IsNaN(Height) ? 16 : Height);

    protected override void OnRender(DrawingContext drawingContext)
    {
        var scale = Math.Min(ActualWidth, ActualHeight) / 24;
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawGeometry(Foreground, null, Shapes[Kind]);
        drawingContext.Pop();
    }

    private static Geometry Shape(string data)
    {
        var geometry = Geometry.Parse(data);
        geometry.Freeze();
        return geometry;
    }
}
