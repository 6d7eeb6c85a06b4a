/*
 * Adds items to an ObservableCollection one by one, so each addition raises its own change
 * notification.
 */
using System.Collections.ObjectModel;

namespace BrameLor.Wpf.ViewModels.Projects;

internal static class ObservableCollectionExtensions
{
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
