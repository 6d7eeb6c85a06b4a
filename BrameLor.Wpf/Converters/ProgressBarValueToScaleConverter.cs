/*
 * Turns a ProgressBar's Value and Maximum into a fraction in [0,1] for a scale binding. The
 * tolerant conversion in TryToDouble means bad input degrades to 0 instead of throwing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrameLor.Wpf.Converters;

/// <summary>
/// Нормализация для ProgressBar.Value / Maximum в диапазоне [0..1].
/// </summary>
/// <remarks>
/// <para>
/// Контракт: вход — массив из 2 Convert-аргументов.
/// [0] = Value, [1] = Maximum.
/// Результат: double в [0,1]. Maximum &lt;= 0 → 0.
/// Не-число → 0.
/// </para>
/// </remarks>
public sealed class ProgressBarValueToScaleConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A null array or fewer than two values gives 0.
        if (values == null || values.Length < 2)
        {
            return 0.0;
        }

        var v = TryToDouble(values[0]);
        var max = TryToDouble(values[1]);
        // A zero or negative Maximum gives 0 and avoids dividing by zero. A NaN Maximum passes
        // this test but becomes NaN in the ratio and is caught below.
        if (max <= 0)
        {
            return 0.0;
        }

        // For example, Value 30 with Maximum 120 gives 0.25, and Value 150 with Maximum 100 is
        // clamped to 1.0 further down.
        var r = v / max;
        // An infinite or NaN Value makes the ratio non-finite, which gives 0 rather than an
        // invalid scale.
        if (double.IsNaN(r) || double.IsInfinity(r))
        {
            return 0.0;
        }

        if (r < 0)
        {
            return 0.0;
        }

        if (r > 1)
        {
            return 1.0;
        }

        return r;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        // Привязка односторонняя: Value/Maximum обратно не меняются.
        return new object[] { Binding.DoNothing, Binding.DoNothing };
    }

    private static double TryToDouble(object? v)
    {
        if (v == null)
        {
            return 0.0;
        }

        if (v is double d)
        {
            return d;
        }

        if (v is float f)
        {
            return f;
        }

        if (v is int i)
        {
            return i;
        }

        if (v is long l)
        {
            return l;
        }

        if (v is decimal dec)
        {
            return (double) dec;
        }

        try
        {
            return System.Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0.0;
        }
    }
}
