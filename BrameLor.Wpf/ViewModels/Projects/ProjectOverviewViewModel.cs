/*
 * Loads project statistics from the dashboard service and turns them into bound counts plus three
 * chart inputs. These are a single-slice ring holding the total, a column series of daily counts,
 * and a fixed x-axis of seven day labels. The constructor starts the load by executing the
 * command, so the values fill in once the service responds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace BrameLor.Wpf.ViewModels.Projects
{
    public class ProjectOverviewViewModel : ViewModelBase
{
    private readonly IMainDashboardService _dashboardService;
    private int _totalProjects;
    private int _onGoingProjects;
    private int _unfinishedProjects;
    /// <summary>
    /// These chart fields stay null until the first successful load; a null statistics result
    /// leaves them and the counts unchanged.
    /// </summary>
    private IEnumerable<ISeries> _series;
    private IEnumerable<Axis> _xAxes;
    private IEnumerable<ISeries> _gaugeSeries;

    public int TotalProjects
    {
        get => _totalProjects;
        set => SetProperty(ref _totalProjects, value);
    }

    public int OnGoingProjects
    {
        get => _onGoingProjects;
        set => SetProperty(ref _onGoingProjects, value);
    }

    public int UnfinishedProjects
    {
        get => _unfinishedProjects;
        set => SetProperty(ref _unfinishedProjects, value);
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

    public ProjectOverviewViewModel(IMainDashboardService dashboardService)
    {
        _dashboardService = dashboardService;
        LoadStatisticsCommand = new AsyncRelayCommand(LoadStatisticsAsync);
        // Execute is not awaited, so construction finishes before the statistics arrive.
        LoadStatisticsCommand.Execute(null); // Загружаем данные при инициализации
    }

    private async Task LoadStatisticsAsync()
    {
        var stats = await _dashboardService.GetProjectsStatisticsAsync();
        if (stats != null)
        {
            TotalProjects = stats.TotalProjects;
            OnGoingProjects = stats.OnGoingProjects;
            UnfinishedProjects = stats.UnfinishedProjects;

            // Обновляем GaugeSeries
            GaugeSeries = new List<ISeries>
            {
                new PieSeries<double>
                {
                    // The ring has one value, the total, so it draws as a full circle labelled
                    // with that number; InnerRadius 40 hollows out its center.
                    Values = new List<double> { stats.TotalProjects },
                    Fill = new SolidColorPaint(SKColors.DeepSkyBlue),
                    Stroke = null,
                    DataLabelsSize = 24,
                    DataLabelsPaint = new SolidColorPaint(SKColors.Black),
                    InnerRadius = 40
                }
            };

            // Обновляем Series для столбчатой диаграммы
            Series = new List<ISeries>
            {
                new ColumnSeries<double>
                {
                    Name = "Проекты",
                    Values = new List<double>(stats.DailyProjectCounts.Select(c => (double)c)),
                    Fill = new SolidColorPaint(SKColors.DeepSkyBlue),
                    Stroke = null
                }
            };

            // Обновляем XAxes
            XAxes = new List<Axis>
            {
                new Axis
                {
                    // The labels are positional and fixed at seven, starting with Monday, so the
                    // first count sits under the first label whatever the data holds.
                    Labels = new[] { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс" }
                }
            };
        }
    }
}
}
