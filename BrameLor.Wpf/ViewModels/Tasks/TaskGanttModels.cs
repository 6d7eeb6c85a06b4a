using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrameLor.Wpf.ViewModels.Tasks;

public sealed record TimelineDayHeaderModel(DateTime Date, string Label, bool IsWeekend);

public sealed record TaskTimelineBarModel(Guid TaskId, string ProjectName, string Title, DateTime StartDate, DateTime EndDate, string StatusName, string State, string DateRangeText, double Left, double Width, double TailWidth, double Top, int TotalFilesCount, int UnreadFilesCount, int TotalCommentsCount, int UnreadCommentsCount)
{
    /// <summary>
    /// The drawn bar spans both segments, so a Width of 40 with a TailWidth of 12 renders 52 wide.
    /// </summary>
    public double VisualWidth => Width + TailWidth;
    public bool HasTail => TailWidth > 0;

    public bool HasFiles => TotalFilesCount > 0;
    public bool HasUnreadFiles => UnreadFilesCount > 0;
    public bool HasUnreadComments => UnreadCommentsCount > 0;

    /// <summary>
    /// Unread counts win over totals: 5 files with 2 unread shows 2; with 0 unread it falls back to
    /// 5.
    /// </summary>
    public int FilesCountToDisplay => HasUnreadFiles ? UnreadFilesCount : TotalFilesCount;
    public int CommentsCountToDisplay => HasUnreadComments ? UnreadCommentsCount : TotalCommentsCount;
}

internal static class ObservableCollectionExtensions
{
    /// <summary>
    /// Adds one at a time, so each item raises its own change notification.
    /// </summary>
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
