/*
 * Aggregate project counters plus a per-day count list, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace BrameLor.Application.Dashboard.Common
{
    public class ProjectsStatisticsDto
    {
        public int TotalProjects { get; set; }
        public int OnGoingProjects { get; set; }
        public int UnfinishedProjects { get; set; }
        public List<int> DailyProjectCounts { get; set; } = new List<int>();
    }
}
