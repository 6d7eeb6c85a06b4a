/*
 * Loads task statistics from the task service and exposes them as bound counters and chart data: a
 * single-slice gauge, a column series and its day-label axis. The constructor wires
 * LoadStatisticsCommand to LoadStatisticsAsync and runs it at once, so loading starts as soon as
 * the view model is built, and the command can be run again to refresh. Each load replaces the
 * chart collections with new objects rather than editing them, so bound charts receive a fresh
 * value.
 */
using System.Windows.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using BrameLor.Wpf.Services;
using SkiaSharp;

namespace BrameLor.Wpf.ViewModels.Tasks;

public class TaskOverviewViewModel : ViewModelBase
{
    private readonly ITaskService _taskService;

    private int _totalTasks;
    private int _onGoingTasks;
    private int _unfinishedTasks;
    private IEnumerable<ISeries> _series;
    private IEnumerable<Axis> _xAxes;
    private IEnumerable<ISeries> _gaugeSeries;

    public int TotalTasks 
    { 
        get => _totalTasks; 
        set => SetProperty(ref _totalTasks, value); 
    }
    public int OnGoingTasks 
    { 
        get => _onGoingTasks; 
        set => SetProperty(ref _onGoingTasks, value); 
    }
    public int UnfinishedTasks 
    { 
        get => _unfinishedTasks; 
        set => SetProperty(ref _unfinishedTasks, value); 
    }

    public IEnumerable<ISeries> Series
    {
        get => _series;
        set => SetProperty(ref _series, value);
    }
    
    public IEnumerable<Axis> XAxes
    {
        get => _xAxes;
        set => SetProperty(ref _xAxes, value);
    }

    public IEnumerable<ISeries> GaugeSeries
    {
        get => _gaugeSeries;
        set => SetProperty(ref _gaugeSeries, value);
    }

    public ICommand LoadStatisticsCommand { get; }

    public TaskOverviewViewModel(ITaskService taskService)
    {
        _taskService = taskService;

        LoadStatisticsCommand = new AsyncRelayCommand(LoadStatisticsAsync);

        // Until this first load assigns them, Series, XAxes and GaugeSeries are null.
        LoadStatisticsCommand.Execute(null);
    }

    private async Task LoadStatisticsAsync()
    {
        var stats = await _taskService.GetTasksStatisticsAsync();
        // A null result leaves every property as it was, including counters and charts from an
        // earlier load.
        if (stats != null)
        {
            TotalTasks = stats.TotalTasks;
            OnGoingTasks = stats.OnGoingTasks;
            UnfinishedTasks = stats.UnfinishedTasks;

            GaugeSeries = new List<ISeries>
            {
                new PieSeries<double>
                {
                    // The gauge holds one value, the total, so its single slice takes the whole
                    // ring, and InnerRadius 40 hollows the centre.
                    Values = new List<double> { stats.TotalTasks },
                    Fill = new SolidColorPaint(SKColors.DeepSkyBlue),
                    Stroke = null,
                    DataLabelsSize = 24,
                    DataLabelsPaint = new SolidColorPaint(SKColors.Black),
                    InnerRadius = 40
                }
            };

            Series = new List<ISeries>
            {
                new ColumnSeries<double>
                {
                    // The counts are matched to the seven axis labels by position, so the first
                    // count sits under the first label.
                    Name = "Задачи",
                    Values = stats.DailyTaskCounts.Select(c => (double)c).ToList(),
                    Fill = new SolidColorPaint(SKColors.DeepSkyBlue),
                    Stroke = null
                }
            };

            XAxes = new List<Axis>
            {
                new Axis
                {
                    Labels = new[] { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс" }
                }
            };
        }
    }
}
