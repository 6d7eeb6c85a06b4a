/*
 * Project task summary split into To Do, In Progress, Review and Done buckets, each holding a
 * count and a percentage and starting as a zeroed instance rather than null.
 */
namespace BrameLor.Application.Dashboard.Common
{
    public class ProjectOverviewDto
    {
        public StatusOverview ToDo { get; set; } = new StatusOverview();
        public StatusOverview InProgress { get; set; } = new StatusOverview();
        public StatusOverview Review { get; set; } = new StatusOverview();
        public StatusOverview Done { get; set; } = new StatusOverview();

        public class StatusOverview
        {
            public int Count { get; set; }
            public double Percentage { get; set; }
        }
    }
}
