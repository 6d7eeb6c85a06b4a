/*
 * Loads the current user's generated reports, newest first, into a bound collection and lets the
 * user export or inspect the selected one. InitializeAsync and RefreshCommand both run
 * LoadReportHistoryAsync, which skips its work while IsLoading is set or when no user id is
 * available. DownloadReportCommand and ViewReportCommand act on SelectedReport and are enabled
 * only when one is chosen. Export is allowed for completed reports after the user types a format
 * choice, while view builds a text summary. Outcomes and errors are reported to the user through
 * the dialog service.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Reports;
using BrameLor.Wpf.Services.Reports.Models;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels.Reports;

/// <summary>
/// ViewModel для истории сформированных отчетов
/// </summary>
public class ReportHistoryViewModel : ViewModelBase
{
    private readonly IReportsService _reportsService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDialogService _dialogService;

    private readonly ILogger<ReportHistoryViewModel> _logger;

    #region Private Fields

    /// <summary>
    /// Can be replaced through the Reports setter, which recomputes HasNoReports; the load path
    /// instead refills this same instance.
    /// </summary>
    private ObservableCollection<ReportModel> _reports = new();

    private ReportModel? _selectedReport;
    /// <summary>
    /// Starts true, so the empty state shows before the first load finishes.
    /// </summary>
    private bool _hasNoReports = true;

    #endregion

    #region Properties

    /// <summary>
    /// История отчетов
    /// </summary>
    public ObservableCollection<ReportModel> Reports
    {
        get => _reports;
        set
        {
            SetProperty(ref _reports, value);
            HasNoReports = !_reports.Any();
        }
    }

    /// <summary>
    /// Выбранный отчет
    /// </summary>
    public ReportModel? SelectedReport
    {
        get => _selectedReport;
        set => SetProperty(ref _selectedReport, value);
    }

    /// <summary>
    /// Флаг отсутствия отчетов
    /// </summary>
    public bool HasNoReports
    {
        get => _hasNoReports;
        set => SetProperty(ref _hasNoReports, value);
    }

    #endregion

    #region Commands

    public ICommand DownloadReportCommand { get; }
    public ICommand ViewReportCommand { get; }
    public ICommand RefreshCommand { get; }

    #endregion

    #region Constructor

    public ReportHistoryViewModel(
        IReportsService reportsService,
        ICurrentUserService currentUserService,
        IDialogService dialogService,
        ILogger<ReportHistoryViewModel> logger)
    {
        _reportsService = reportsService;
        _currentUserService = currentUserService;
        _dialogService = dialogService;
        _logger = logger;

        // Both report commands read SelectedReport when they run, not when they are built.
        DownloadReportCommand = new AsyncRelayCommand(async () => await DownloadReportAsync(SelectedReport), 
            () => SelectedReport != null);

        ViewReportCommand = new RelayCommand(_ => ViewReport(SelectedReport), _ => SelectedReport != null);

        // Has no CanExecute predicate, so refresh stays available; overlapping runs are ignored by
        // the IsLoading check inside.
        RefreshCommand = new AsyncRelayCommand(LoadReportHistoryAsync);
    }

    #endregion

    public async Task InitializeAsync()
    {
        await LoadReportHistoryAsync();
    }

    #region Command Implementations

    /// <summary>
    /// Returns with only a warning logged when the current user service has no user id.
    /// </summary>
    private async Task LoadReportHistoryAsync()
    {
        if (IsLoading)
            return;

        var userId = _currentUserService.UserId;
        if (!userId.HasValue)
        {
            _logger.LogWarning("Невозможно загрузить историю отчетов: пользователь не авторизован");
            return;
        }

        try
        {
            IsLoading = true;
            _logger.LogInformation("Загрузка истории отчетов для пользователя {UserId}", userId);

            var history = await _reportsService.GetReportHistoryAsync(userId.Value);
            
            // The existing collection is cleared and refilled rather than replaced, so bindings to
            // Reports keep the same instance; sorting by GeneratedAt descending puts the newest
            // report first.
            Reports.Clear();
            foreach (var report in history.OrderByDescending(r => r.GeneratedAt))
            {
                Reports.Add(report);
            }

            // Set here directly, because changing the collection in place does not pass through
            // the Reports setter.
            HasNoReports = !Reports.Any();
            _logger.LogInformation("Загружено {Count} отчетов в истории", Reports.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке истории отчетов");
            await _dialogService.ShowErrorAsync("Ошибка загрузки истории", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Exports only reports whose Status is exactly "Completed"; any other status gets an error
    /// dialog that names the current status.
    /// </summary>
    private async Task DownloadReportAsync(ReportModel? report)
    {
        if (report == null)
            return;

        try
        {
            _logger.LogInformation("Экспорт отчета '{TemplateName}' (ID: {ReportId})", 
                report.TemplateName, report.Id);
            
            if (report.Status != "Completed")
            {
                await _dialogService.ShowErrorAsync("Невозможно экспортировать", 
                    $"Отчет имеет статус '{report.Status}'. Экспорт доступен только для завершенных отчетов.");
                return;
            }

            // The prompt defaults to "1", which maps to Excel; a null or blank answer is treated
            // as a cancel.
            var format = await _dialogService.ShowInputDialogAsync(
                "Выберите формат экспорта:\n1. Excel (.xlsx)\n2. PDF (.pdf)\n3. CSV (.csv)",
                "Экспорт отчета",
                "1");
            
            if (string.IsNullOrWhiteSpace(format))
                return;

            // Matching is case-sensitive after trimming: " 2 " maps to "pdf" and "Excel" to
            // "excel", while "XLSX" or "4" fall through to the empty string and an error.
            var exportFormat = format.Trim() switch
            {
                "Excel" or "xlsx" or "1" => "excel",
                "PDF" or "pdf" or "2" => "pdf",
                "CSV" or "csv" or "3" => "csv",
                _ => ""
            };

            if (string.IsNullOrEmpty(exportFormat))
            {
                await _dialogService.ShowErrorAsync("Ошибка", "Неверный выбор формата экспорта");
                return;
            }

            // Set only after the user's input, so the dialogs above run without the busy flag.
            IsLoading = true;
            
            // Returns a success flag: false gives a generic error dialog, while an exception goes
            // to the catch with its message.
            var success = await _reportsService.ExportReportAsync(report.Id, exportFormat);
            
            if (success)
            {
                _logger.LogInformation("Отчет {ReportId} успешно экспортирован в формат {Format}", 
                    report.Id, exportFormat.ToUpper());
                
                // FilePath comes from the report as it was loaded, so substitute text is shown
                // when it is still null.
                await _dialogService.ShowInfoAsync("Экспорт завершен", 
                    $"Отчет '{report.TemplateName}' успешно экспортирован в формат {exportFormat.ToUpper()}!\n\n" +
                    $"Файл сохранен на сервере и доступен для скачивания.\n" +
                    $"Путь: {report.FilePath ?? "Генерируется..."}");
            }
            else
            {
                await _dialogService.ShowErrorAsync("Ошибка экспорта", "Не удалось экспортировать отчет. Попробуйте позже.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при экспорте отчета {ReportId}", report.Id);
            await _dialogService.ShowErrorAsync("Ошибка экспорта отчета", ex.Message);
        }
        finally
        {
            // Runs on every exit, including the early returns that happen before IsLoading was
            // set.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Declared async void and called from a RelayCommand lambda, so nothing awaits it; the body is
    /// wrapped in try/catch so errors are logged and shown rather than escaping.
    /// </summary>
    private async void ViewReport(ReportModel? report)
    {
        if (report == null)
            return;

        _logger.LogInformation("Просмотр деталей отчета '{TemplateName}' (ID: {ReportId})", 
            report.TemplateName, report.Id);

        // Показываем информацию об отчете в отдельном диалоге
        try
        {
            var info = $"📊 Отчет: {report.TemplateName}\n\n" +
                      $"🆔 ID: {report.Id}\n" +
                      $"📅 Создан: {report.GeneratedAt:dd.MM.yyyy HH:mm}\n" +
                      $"👤 Автор: {report.GeneratedByName}\n" +
                      $"📊 Статус: {GetStatusDisplay(report.Status)}\n";
            
            // Optional lines are appended only when present: the file path, the parameters unless
            // they are empty or exactly "{}", the error message, and a readiness note when Data is
            // set.
            if (!string.IsNullOrEmpty(report.FilePath))
                info += $"📁 Файл: {report.FilePath}\n";

            if (!string.IsNullOrEmpty(report.Parameters) && report.Parameters != "{}")
                info += $"\n⚙\uFE0F Параметры:\n{report.Parameters}\n";

            if (!string.IsNullOrEmpty(report.ErrorMessage))
                info += $"\n❌ Ошибка:\n{report.ErrorMessage}";

            if (report.Data != null)
                info += $"\n\n📈 Отчет содержит данные и готов к экспорту.";

            await _dialogService.ShowInfoAsync("Детали отчета", info);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при просмотре деталей отчета {ReportId}", report.Id);
            await _dialogService.ShowErrorAsync("Ошибка", $"Не удалось загрузить детали отчета: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps the four known status codes to labelled text; any other value is shown as is.
    /// </summary>
    private string GetStatusDisplay(string status)
    {
        return status switch
        {
            "Completed" => "✅ Завершен",
            "InProgress" => "⏳ В процессе",
            "Failed" => "❌ Ошибка",
            "Pending" => "⏸\uFE0F Ожидает",
            _ => status
        };
    }

    #endregion
}
