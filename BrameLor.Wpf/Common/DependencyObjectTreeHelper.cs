using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BrameLor.Wpf.Common;

/// <summary>
/// Обход дерева WPF: у контент-элементов (<see cref="System.Windows.Documents.Run"/>) нет <see cref="VisualTreeHelper"/>,
/// в таких случаях берём родителя из логического дерева.
/// </summary>
internal static class DependencyObjectTreeHelper
{
    /// <summary>Родитель узла для цепочки <c>OriginalSource → … → UserControl</c>.</summary>
    internal static DependencyObject? GetParent(DependencyObject node)
    {
        if (node is null)
            return null;

        // Visual and 3D nodes use the visual tree. Content elements such as Run are not Visuals,
        // so they fall through to the logical tree.
        if (node is Visual or Visual3D)
            return VisualTreeHelper.GetParent(node);

        var logical = LogicalTreeHelper.GetParent(node);
        if (logical is not null)
            return logical;

        // This covers a content element whose logical parent is not found, using
        // FrameworkContentElement.Parent instead.
        if (node is FrameworkContentElement inlineOrBlock && inlineOrBlock.Parent is { } parent)
            return parent;

        return null;
    }
}
