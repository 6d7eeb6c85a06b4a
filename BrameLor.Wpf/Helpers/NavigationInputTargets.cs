using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.Common;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Правила исключения элементов ввода при глобальной кнопочной навигации.
/// </summary>
internal static class NavigationInputTargets
{
    /// <summary>
    /// Не перехватывать кнопки мыши 4/5, если событие в пароле, выпадающем списке, календаре, <see cref="DataGrid"/>, <see cref="ListBox"/> или <see cref="TextBlock"/>.
    /// </summary>
    public static bool ShouldSuppressMouseNavigation(DependencyObject? source)
    {
        // Walks from the event source up through the visual and logical parents. An excluded
        // control anywhere among the ancestors suppresses navigation. For example, a click on text
        // inside a DataGrid cell is caught by the DataGrid.
        while (source is not null)
        {
            if (source is PasswordBox or ComboBox or DatePicker or DataGrid or ListBox or TextBlock)
                return true;

            source = DependencyObjectTreeHelper.GetParent(source);
        }

        return false;
    }
}
