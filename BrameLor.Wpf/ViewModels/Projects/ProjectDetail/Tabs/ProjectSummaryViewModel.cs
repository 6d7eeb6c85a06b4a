/*
 * Loads one project's summary through the project service and turns it into bindable state for a
 * summary tab: the name and description, task totals, a line chart of daily task activity, a
 * column chart of daily hours and a formatted total time. A parent calls LoadSummaryAsync for each
 * project and hands in the edit and delete commands and a navigation handler through the two Bind
 * methods. NavigateToTasksCommand turns its string parameter into a task category and passes it to
 * that handler. It does nothing while no handler is bound or when the parameter does not parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace BrameLor.Wpf.ViewModels.Projects.ProjectDetail.Tabs
{
    public class ProjectSummaryViewModel : ViewModelBase
    {
        private readonly IProjectService _projectService;
        private Guid _projectId;
        private string _projectName;
        private string _projectDescription;
        private TaskSummaryModel _taskSummary;
        private IEnumerable<ISeries> _taskActivitySeries;
        private IEnumerable<Axis> _taskActivityXAxes;
        private IEnumerable<ISeries> _timeTrackerSeries;
        private IEnumerable<Axis> _timeTrackerXAxes;
        private string _totalTimeSpentFormatted = "00:00:00";
        /// <summary>
        /// Stays null until BindNavigateToTasks runs, and NavigateToTasks checks for null before
        /// calling it.
        /// </summary>
        private Action<BrameLor.Wpf.Helpers.ProjectTaskSummaryCategory>? _navigateToTasks;

        public string ProjectName { get => _projectName; set => SetProperty(ref _projectName, value); }
        public string ProjectDescription { get => _projectDescription; set => SetProperty(ref _projectDescription, value); }
        public TaskSummaryModel TaskSummary { get => _taskSummary; set => SetProperty(ref _taskSummary, value); }
        public IEnumerable<ISeries> TaskActivitySeries { get => _taskActivitySeries; set => SetProperty(ref _taskActivitySeries, value); }
        public IEnumerable<Axis> TaskActivityXAxes { get => _taskActivityXAxes; set => SetProperty(ref _taskActivityXAxes, value); }
        public IEnumerable<ISeries> TimeTrackerSeries { get => _timeTrackerSeries; set => SetProperty(ref _timeTrackerSeries, value); }
        public IEnumerable<Axis> TimeTrackerXAxes { get => _timeTrackerXAxes; set => SetProperty(ref _timeTrackerXAxes, value); }
        public string TotalTimeSpentFormatted { get => _totalTimeSpentFormatted; set => SetProperty(ref _totalTimeSpentFormatted, value); }

        /// <summary>
        /// This and DeleteProjectCommand stay null until BindProjectCommands assigns them, because
        /// the constructor never sets them.
        /// </summary>
        public ICommand EditProjectCommand { get; private set; }
        public ICommand DeleteProjectCommand { get; private set; }
        public ICommand NavigateToTasksCommand { get; }

        /// <summary>
        /// The series start empty and each axis list holds one axis with no labels, so the charts
        /// bind to non-null collections before any data arrives.
        /// </summary>
        public ProjectSummaryViewModel(IProjectService projectService)
        {
            _projectService = projectService;
            NavigateToTasksCommand = new RelayCommand<string>(NavigateToTasks);
            TaskActivitySeries = new List<ISeries>();
            TaskActivityXAxes = new List<Axis>
            {
                new Axis { Labels = Array.Empty<string>() }
            };
            TimeTrackerSeries = new List<ISeries>();
            TimeTrackerXAxes = new List<Axis>
            {
                new Axis { Labels = Array.Empty<string>() }
            };
        }

        public void BindNavigateToTasks(Action<BrameLor.Wpf.Helpers.ProjectTaskSummaryCategory> handler)
        {
            _navigateToTasks = handler;
        }

        /// <summary>
        /// These auto-properties do not raise change notifications on assignment, so both are
        /// raised here by hand to let existing bindings pick up the new commands.
        /// </summary>
        public void BindProjectCommands(ICommand editProjectCommand, ICommand deleteProjectCommand)
        {
            EditProjectCommand = editProjectCommand;
            DeleteProjectCommand = deleteProjectCommand;
            OnPropertyChanged(nameof(EditProjectCommand));
            OnPropertyChanged(nameof(DeleteProjectCommand));
        }

        /// <summary>
        /// A command parameter that TryParseCategory rejects is dropped silently, just like a call
        /// made before a handler is bound.
        /// </summary>
        private void NavigateToTasks(string? categoryParameter)
        {
            if (_navigateToTasks == null)
            {
                return;
            }

            if (ProjectTaskSummaryClassifier.TryParseCategory(categoryParameter, out var category))
            {
                _navigateToTasks(category);
            }
        }

        /// <summary>
        /// The name and description are assigned before the await, so they show while the service
        /// call runs. The finally block clears IsLoading even if the call throws, and the exception
        /// still reaches the caller.
        /// </summary>
        public async Task LoadSummaryAsync(Guid projectId, string projectName, string projectDescription)
        {
            IsLoading = true;
            _projectId = projectId;
            ProjectName = projectName;
            ProjectDescription = projectDescription;

            try
            {
                var summary = await _projectService.GetProjectSummaryAsync(projectId);
                // A null summary skips every update, so the task totals and both charts keep the
                // values from the previous load.
                if (summary != null)
                {
                    TaskSummary = summary.TaskSummary;
                    
                    // 1. Update Task Activity Chart
                    var activityChartSeries = new List<ISeries>
                    {
                        new LineSeries<double>
                        {
                            // The values and the axis labels below are both built from
                            // summary.TaskActivity in the same order, so point i sits under label
                            // i.
                            Name = "Activity",
                            Values = summary.TaskActivity.Select(a => (double)a.ActivityCount).ToList(),
                            GeometrySize = 10,
                            Stroke = new SolidColorPaint(SKColors.DeepSkyBlue) { StrokeThickness = 3 },
                            Fill = null
                        }
                    };
                    TaskActivitySeries = activityChartSeries;

                    var activityXAxes = new List<Axis>
                    {
                        new Axis
                        {
                            // The "ddd" format gives the abbreviated day name in the current
                            // culture, so the labels follow the user's locale.
                            Labels = summary.TaskActivity.Select(a => a.Date.ToString("ddd")).ToArray()
                        }
                    };
                    TaskActivityXAxes = activityXAxes;

                    // 2. Update Time Tracker Chart & Total Time
                    if (summary.TimeSummary != null)
                    {
                        var span = summary.TimeSummary.TotalTimeSpent;
                        // Hours come from TotalHours truncated to int, so they can go past 24,
                        // while minutes and seconds are the span's own parts. For example, 1 day
                        // 2:05:07 has TotalHours 26.085 and gives "26:05:07".
                        TotalTimeSpentFormatted = $"{(int)span.TotalHours:D2}:{span.Minutes:D2}:{span.Seconds:D2}";

                        // DailyTime feeds both the column values and the labels, which keeps bars
                        // and day names paired by index.
                        var chartTimeData = summary.TimeSummary.DailyTime;
                        var timeChartSeries = new List<ISeries>
                        {
                            new ColumnSeries<double>
                            {
                                Name = "Часы",
                                Values = chartTimeData.Select(d => d.Hours).ToList(),
                                Fill = new SolidColorPaint(new SKColor(129, 199, 132)), // Material Green 300
                                Stroke = null
                            }
                        };
                        TimeTrackerSeries = timeChartSeries;

                        var timeXAxes = new List<Axis>
                        {
                            new Axis
                            {
                                Labels = chartTimeData.Select(d => d.Date.ToString("ddd")).ToArray()
                            }
                        };
                        TimeTrackerXAxes = timeXAxes;
                    }
                    else
                    {
                        // Without time data, the total and the time chart go back to the
                        // constructor's empty state, so figures from a previously loaded project
                        // do not linger.
                        TotalTimeSpentFormatted = "00:00:00";
                        TimeTrackerSeries = new List<ISeries>();
                        TimeTrackerXAxes = new List<Axis>
                        {
                            new Axis { Labels = Array.Empty<string>() }
                        };
                    }
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
