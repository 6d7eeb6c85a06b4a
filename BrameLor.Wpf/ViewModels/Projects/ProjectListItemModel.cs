/*
 * Pairs a project with its timeline dates and, once at construction, derives a status label and a
 * progress value between 0 and 1 from them.
 */
using System;
using System.Linq;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Projects
{
    /// <summary>
    /// Обёртка для отображения в списке: проект и даты таймлайна для индикатора и фильтра по датам.
    /// </summary>
    public sealed class ProjectListItemModel : ViewModelBase
    {
        public ProjectModel Project { get; }
        /// <summary>Дата окончания по таймлайну проекта.</summary>
        public DateTime EndDate { get; }
        public DateTime StartDate { get; }
        public string StatusLabel { get; }
        public double ProgressFraction { get; }

        public ProjectListItemModel(ProjectModel project, ProjectTimelineItemModel? timeline)
        {
            Project = project;
            // Without a timeline both dates are the creation time and the status is in progress,
            // so the progress comes out as 0.
            if (timeline != null)
            {
                StartDate = timeline.StartDate;
                EndDate = timeline.EndDate;
                // Any timeline state other than "completed" or "overdue", including null or
                // unknown values, maps to in progress.
                StatusLabel = timeline.State switch
                {
                    "completed" => "Завершен",
                    "overdue" => "Просрочен",
                    _ => "Выполняется"
                };
            }
            else
            {
                StartDate = project.CreatedAt;
                EndDate = project.CreatedAt;
                StatusLabel = "Выполняется";
            }
            ProgressFraction = CalculateProgressFraction(StatusLabel, StartDate, EndDate);
        }

        /// <summary>
        /// A label containing "заверш" in any case gives 1. Otherwise progress is the elapsed share
        /// of the span: a 10-day span with 4 days elapsed gives 0.4, before the start it clamps to
        /// 0, and past the end it clamps to 1. An empty or reversed span returns 0 so there is no
        /// division by zero.
        /// </summary>
        private static double CalculateProgressFraction(string statusLabel, DateTime start, DateTime end)
        {
            if (statusLabel.Contains("заверш", StringComparison.OrdinalIgnoreCase))
                return 1d;
            if (end <= start)
                return 0d;

            var now = DateTime.UtcNow;
            var total = (end - start).TotalSeconds;
            var elapsed = (now - start).TotalSeconds;
            return Math.Clamp(elapsed / total, 0d, 1d);
        }
    }
}
