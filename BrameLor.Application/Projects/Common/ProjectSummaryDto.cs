/*
 * Defines records for project views: a summary of task totals, task activity and optional time
 * totals, and a timeline entry with start, end and state.
 */
using System;
using System.Collections.Generic;

namespace BrameLor.Application.Projects.Common;

public record ProjectSummaryDto(
    TaskSummaryDto TaskSummary,
    List<TaskActivityDto> TaskActivity,
    ProjectTimeSummaryDto? TimeSummary = null);


/// <summary>
/// Элемент для таймлайна проекта
/// </summary>
public sealed record ProjectTimelineItemDto(
    Guid ProjectId,
    string ProjectName,
    DateTime StartDate,
    DateTime EndDate,
    string State
);
