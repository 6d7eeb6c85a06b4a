/*
 * Turns a bound value into Visible or Collapsed. With the parameter "notempty", only non-empty
 * strings are visible. Otherwise a bool is used as is, an int is visible when nonzero, and any
 * other non-null value is visible. A parameter containing "invert" then flips the result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BrameLor.Wpf.Converters;

public class UniversalVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool isVisible = false;

        // 1. Проверка на "не пустоту"
        if (parameter is string param && param.ToLower() == "notempty")
        {
            // In notempty mode, non-string values stay hidden even when they are not null.
            if (value is string str)
                isVisible = !string.IsNullOrEmpty(str);
        }
        // 2. Обработка чисел и bool
        else if (value is bool b) isVisible = b;
        else if (value is int i) isVisible = i != 0;
        else if (value != null) isVisible = true; // Если объект не null - считаем видимым

        // 3. Обработка инверсии (добавляем "Invert" в ConverterParameter, если нужно)
        if (parameter is string p && p.ToLower().Contains("invert"))
        {
            // "notempty" must be the whole parameter. So "NotEmpty Invert" takes the
            // bool/int/non-null branch and is then inverted.
            isVisible = !isVisible;
        }

        // Collapsed rather than Hidden, so a hidden element takes up no layout space.
        return isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
