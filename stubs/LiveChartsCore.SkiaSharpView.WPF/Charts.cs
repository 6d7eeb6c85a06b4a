// Plain stand-in for LiveChartsCore.SkiaSharpView.WPF (the WPF chart controls are not served; a
// chart renderer is not rebuilt here): CartesianChart and PieChart take the view model's series
// and axes and show them as text, one line a series: its name and its values, under the labels
// of the first X axis.
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class PieChart : ContentControl
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart),
        new PropertyMetadata(null, (d, _) => ((PieChart)d).Refresh()));

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    protected virtual string? Header() => null;

    protected void Refresh()
    {
        var lines = new List<string>();
        if (Header() is { } header)
            lines.Add(header);
        foreach (var series in Series ?? Enumerable.Empty<ISeries>())
        {
            lines.Add($"{series.Name}: {string.Join(", ", series.Values?.Cast<object?>() ?? Enumerable.Empty<object?>())}");
        }
        Content = new TextBlock { Text = string.Join(Environment.NewLine, lines), TextWrapping = TextWrapping.Wrap };
    }
}

public class CartesianChart : PieChart
{
    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
        nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new PropertyMetadata(null, (d, _) => ((CartesianChart)d).Refresh()));

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    protected override string? Header() =>
        XAxes?.FirstOrDefault()?.Labels is { Count: > 0 } labels ? string.Join(", ", labels) : null;
}
