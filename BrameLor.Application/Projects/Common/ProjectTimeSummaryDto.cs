/*
 * Pairs a project's total time spent with its per-day breakdown.
 */
using System;
using System.Collections.Generic;

namespace BrameLor.Application.Projects.Common;

public record ProjectTimeSummaryDto(TimeSpan TotalTimeSpent, List<ProjectDailyTimeDto> DailyTime);
