/*
 * Aggregates a time report: overall hours and activity, the raw entries, and per-task totals keyed
 * by task id.
 */
using System;
using System.Collections.Generic;

namespace BrameLor.Wpf.Models.TimeTracking;

/// <summary>
/// Отчет по учету рабочего времени
/// </summary>
public class TimeReport
{
    public double TotalHours { get; set; }
    public double AverageActivityLevel { get; set; }
    public List<TimeLogEntry> Entries { get; set; } = new();
    public Dictionary<Guid, TaskTimeInfo> TimeByTask { get; set; } = new();
}
