/*
 * Holds the time logged against one task: total hours, mean activity level and entry count, with
 * its id, title and readable id for display.
 */
using System;

namespace BrameLor.Wpf.Models.TimeTracking;

/// <summary>
/// Информация о времени, потраченном на задачу
/// </summary>
public class TaskTimeInfo
{
    public Guid TaskId { get; set; }
    public string TaskTitle { get; set; } = string.Empty;
    public string TaskReadableId { get; set; } = string.Empty;
    public double TotalHours { get; set; }
    public double AverageActivityLevel { get; set; }
    public int EntriesCount { get; set; }
}
