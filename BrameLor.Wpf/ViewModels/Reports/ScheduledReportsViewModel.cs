/*
 * Backs a screen of scheduled report runs: it loads the schedules from the reports service, and
 * lets the user create, edit, delete or switch on and off a schedule through chained input and
 * confirmation dialogs. A schedule ties a template id to a cron expression and a list of recipient
 * emails. IsLoading is shared by every operation: only the load checks it before starting, and
 * each try block's finally clears it. The local collection and HasNoSchedules are updated in place
 * after each successful service call instead of reloading.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Reports;
using BrameLor.Wpf.Services.Reports.Models;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace BrameLor.Wpf.ViewModels.Reports;

/// <summary>
/// ViewModel для управления запланированными отчетами
/// Позволяет создавать расписания автоматической генерации и рассылки отчетов
/// </summary>
public class ScheduledReportsViewModel : ViewModelBase
{
    private readonly IReportsService _reportsService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDialogService _dialogService;
    private readonly ILogger<ScheduledReportsViewModel> _logger;

    /// <summary>
    /// This one instance is kept unless the setter replaces it; the methods below change it in
    /// place.
    /// </summary>
    private ObservableCollection<ScheduledReportModel> _scheduledReports = new();
    private ScheduledReportModel? _selectedScheduledReport;
    /// <summary>
    /// Starts true, so the list counts as empty until the first load fills it.
    /// </summary>
    private bool _hasNoSchedules = true;

    public ObservableCollection<ScheduledReportModel> ScheduledReports
    {
        get => _scheduledReports;
        set
        {
            // Only a whole-collection assignment passes through here. In-place changes set
            // HasNoSchedules themselves.
            SetProperty(ref _scheduledReports, value);
            HasNoSchedules = !_scheduledReports.Any();
        }
    }

    public ScheduledReportModel? SelectedScheduledReport
    {
        get => _selectedScheduledReport;
        set => SetProperty(ref _selectedScheduledReport, value);
    }

    public bool HasNoSchedules
    {
        get => _hasNoSchedules;
        set => SetProperty(ref _hasNoSchedules, value);
    }

    public ICommand CreateScheduleCommand { get; }
    public ICommand EditScheduleCommand { get; }
    public ICommand DeleteScheduleCommand { get; }
    public ICommand ToggleScheduleCommand { get; }
    public ICommand RefreshCommand { get; }

    public ScheduledReportsViewModel(
        IReportsService reportsService,
        ICurrentUserService currentUserService,
        IDialogService dialogService,
        ILogger<ScheduledReportsViewModel> logger)
    {
        _reportsService = reportsService;
        _currentUserService = currentUserService;
        _dialogService = dialogService;
        _logger = logger;

        // Creating needs no selection because it asks for the template id itself. Edit, delete and
        // toggle need only a selection, with no ownership condition.
        CreateScheduleCommand = new AsyncRelayCommand(async () => await CreateScheduleAsync());

        EditScheduleCommand = new AsyncRelayCommand(
            async () => await EditScheduleAsync(SelectedScheduledReport),
            () => SelectedScheduledReport != null);

        DeleteScheduleCommand = new AsyncRelayCommand(
            async () => await DeleteScheduleAsync(SelectedScheduledReport),
            () => SelectedScheduledReport != null);

        ToggleScheduleCommand = new AsyncRelayCommand(
            async () => await ToggleScheduleAsync(SelectedScheduledReport),
            () => SelectedScheduledReport != null);

        RefreshCommand = new AsyncRelayCommand(async () => await LoadScheduledReportsAsync());
    }

    /// <summary>
    /// The constructor loads nothing, so this method or RefreshCommand must run to fill the list.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadScheduledReportsAsync();
    }

    /// <summary>
    /// Загружает список запланированных отчетов
    /// </summary>
    private async Task LoadScheduledReportsAsync()
    {
        // Returns without doing any work while another operation holds IsLoading.
        if (IsLoading) return;

        try
        {
            IsLoading = true;

            _logger.LogInformation("Загрузка запланированных отчетов");

            // No user id is passed and no signed-in user is required; the list is whatever the
            // service returns.
            var schedules = await _reportsService.GetScheduledReportsAsync();

            // The list is cleared only after the fetch succeeds, so an exception keeps the old
            // entries.
            ScheduledReports.Clear();
            foreach (var schedule in schedules)
            {
                ScheduledReports.Add(schedule);
            }

            // Clear and Add go through the getter, not the setter, so the flag is recalculated
            // here.
            HasNoSchedules = !ScheduledReports.Any();

            _logger.LogInformation("Загружено {Count} запланированных отчетов", ScheduledReports.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке запланированных отчетов");
            await _dialogService.ShowErrorAsync("Ошибка загрузки расписаний", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Создает новое расписание отчета
    /// </summary>
    private async Task CreateScheduleAsync()
    {
        // Three prompts run in order: template id, period, then recipients. A cancelled or blank
        // answer to either of the first two ends the method before IsLoading is set.
        try
        {
            _logger.LogInformation("Создание нового расписания отчета");

            // Простой диалог: выбор шаблона и периода
            var templateIdInput = await _dialogService.ShowInputDialogAsync(
                "Введите ID шаблона отчета (Guid):",
                "Создание расписания",
                Guid.Empty.ToString());

            // Text that is not a Guid ends the method with no message.
            if (string.IsNullOrWhiteSpace(templateIdInput) || !Guid.TryParse(templateIdInput, out var templateId))
                return;

            // Выбор периода
            var periodChoice = await _dialogService.ShowInputDialogAsync(
                "Выберите период:\n" +
                "1. Ежедневно в 09:00 (0 9 * * *)\n" +
                "2. Еженедельно по понедельникам (0 9 * * 1)\n" +
                "3. Ежемесячно 1-го числа (0 9 1 * *)\n" +
                "4. Каждый час (0 * * * *)\n" +
                "5. Ввести свое выражение",
                "CRON расписание",
                "1");

            if (string.IsNullOrWhiteSpace(periodChoice)) return;

            // Menu numbers map to fixed five-field cron strings (minute hour day-of-month month
            // day-of-week); for example, "2" gives 0 9 * * 1, which is 09:00 every Monday. Only
            // choice "5" opens another prompt. Cancelling that prompt produces an empty string,
            // which keeps it distinct from an unknown choice, which maps to null.
            var cronExpression = periodChoice.Trim() switch
            {
                "1" => "0 9 * * *",
                "2" => "0 9 * * 1",
                "3" => "0 9 1 * *",
                "4" => "0 * * * *",
                "5" => await _dialogService.ShowInputDialogAsync(
                    "Введите CRON-выражение (например: 0 9 * * *):",
                    "CRON расписание",
                    "0 9 * * *") ?? "",
                _ => null
            };

            // A null value means the choice was not 1 to 5, so the user is shown an error.
            if (cronExpression == null)
            {
                await _dialogService.ShowErrorAsync("Ошибка", "Неверный выбор периода");
                return;
            }

            // An empty string here comes from a cancelled or blank custom cron prompt and ends
            // quietly. The custom text is not otherwise checked.
            if (string.IsNullOrWhiteSpace(cronExpression)) return;

            // Выбор получателей (по умолчанию - текущий пользователь)
            var recipientsInput = await _dialogService.ShowInputDialogAsync(
                "Введите email получателей (через запятую):",
                "Получатели отчета",
                _currentUserService.UserEmail ?? "");

            // A blank answer falls back to the current user's email, or to an empty string if
            // there is none. The value is passed on as one comma-separated string and is not
            // split.
            var recipients = recipientsInput;
            if (string.IsNullOrWhiteSpace(recipients))
            {
                recipients = _currentUserService.UserEmail ?? "";
            }

            // IsLoading is set only after all prompts are done, just before the service call.
            IsLoading = true;

            // Параметры по умолчанию
            var parameters = new Dictionary<string, object>();

            // No parameters are collected, so the schedule is created with an empty dictionary.
            var schedule = await _reportsService.CreateScheduledReportAsync(
                templateId,
                cronExpression,
                parameters,
                recipients);

            // A null result adds nothing and shows nothing.
            if (schedule != null)
            {
                // The new schedule is appended instead of reloading, so the list cannot be empty
                // afterwards.
                ScheduledReports.Add(schedule);
                HasNoSchedules = false;

                _logger.LogInformation("Расписание отчета успешно создано (ID: {ScheduleId})", schedule.Id);

                await _dialogService.ShowInfoAsync(
                    "Расписание создано",
                    $"Расписание успешно создано!\n\n" +
                    $"CRON: {cronExpression}\n" +
                    $"Получатели: {recipients}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании расписания отчета");
            await _dialogService.ShowErrorAsync("Ошибка создания расписания", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Редактирует расписание отчета
    /// </summary>
    private async Task EditScheduleAsync(ScheduledReportModel? schedule)
    {
        // A null schedule returns before the try block, so IsLoading is not touched.
        if (schedule == null) return;

        try
        {
            _logger.LogInformation("Редактирование расписания отчета {ScheduleId}", schedule.Id);

            // Простой диалог: изменение CRON и получателей
            var newCron = await _dialogService.ShowInputDialogAsync(
                $"Текущее CRON-выражение: {schedule.ScheduleCron}\n\nВведите новое CRON-выражение:",
                "Редактирование расписания",
                schedule.ScheduleCron);

            // A cancelled or blank CRON stops the edit; an unchanged one still goes on to the
            // recipients prompt, so recipients alone can be changed.
            if (string.IsNullOrWhiteSpace(newCron)) return;

            // Current recipients are joined with ", " both to display them and to prefill the
            // prompt. Accepting the default therefore sends the same recipients back after the
            // split below.
            var recipientsString = string.Join(", ", schedule.Recipients);
            var newRecipients = await _dialogService.ShowInputDialogAsync(
                $"Текущие получатели: {recipientsString}\n\nВведите новых получателей (через запятую):",
                "Получатели отчета",
                recipientsString);

            // A cancelled or blank answer keeps the existing recipients rather than clearing them.
            if (string.IsNullOrWhiteSpace(newRecipients))
            {
                newRecipients = recipientsString;
            }

            // Splits on commas and trims each piece. For "one, two," the trailing empty piece is
            // dropped, giving ["one","two"].
            var recipientsArray = newRecipients.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Trim())
                .ToArray();

            IsLoading = true;

            // IsActive is copied from the current model, so an edit never switches the schedule on
            // or off.
            var updateModel = new UpdateScheduledReportModel
            {
                Id = schedule.Id,
                ScheduleCron = newCron,
                Recipients = recipientsArray,
                IsActive = schedule.IsActive
            };

            var result = await _reportsService.UpdateScheduledReportAsync(updateModel);

            // Any non-null result counts as success. The returned object is not used; the local
            // model is patched with the values that were sent.
            if (result != null)
            {
                // Обновляем локально
                schedule.ScheduleCron = newCron;
                schedule.Recipients = recipientsArray;
                // Changing fields of an item does not change the collection, so a change for
                // ScheduledReports is raised by hand.
                OnPropertyChanged(nameof(ScheduledReports));

                _logger.LogInformation("Расписание отчета {ScheduleId} успешно обновлено", schedule.Id);

                await _dialogService.ShowInfoAsync(
                    "Расписание обновлено",
                    $"Расписание успешно изменено!\n\nНовое CRON: {newCron}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при редактировании расписания {ScheduleId}", schedule.Id);
            await _dialogService.ShowErrorAsync("Ошибка редактирования расписания", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Удаляет расписание отчета
    /// </summary>
    private async Task DeleteScheduleAsync(ScheduledReportModel? schedule)
    {
        if (schedule == null) return;

        try
        {
            var confirmed = await _dialogService.ShowConfirmationDialogAsync(
                "Вы действительно хотите удалить расписание?",
                "Подтверждение удаления");

            // Declining returns inside the try block, and the finally block still clears
            // IsLoading.
            if (!confirmed) return;

            IsLoading = true;

            _logger.LogInformation("Удаление расписания {ScheduleId}", schedule.Id);

            var result = await _reportsService.DeleteScheduledReportAsync(schedule.Id);

            // Removal and the info message happen only on a true result. A false result leaves the
            // entry with no message.
            if (result)
            {
                ScheduledReports.Remove(schedule);
                HasNoSchedules = !ScheduledReports.Any();

                _logger.LogInformation("Расписание {ScheduleId} успешно удалено", schedule.Id);

                await _dialogService.ShowInfoAsync(
                    "Расписание удалено",
                    "Расписание успешно удалено");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении расписания {ScheduleId}", schedule.Id);
            await _dialogService.ShowErrorAsync("Ошибка удаления расписания", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Активирует/деактивирует расписание
    /// </summary>
    private async Task ToggleScheduleAsync(ScheduledReportModel? schedule)
    {
        if (schedule == null) return;

        try
        {
            // There is no confirmation step, and IsLoading is set before the call.
            IsLoading = true;

            // The new state is the inverse of the local model's state; a schedule shown as active
            // is sent false.
            var newActiveStatus = !schedule.IsActive;

            _logger.LogInformation("{Action} расписания {ScheduleId}",
                newActiveStatus ? "Активация" : "Деактивация", schedule.Id);

            var result = await _reportsService.ToggleScheduleActiveAsync(schedule.Id, newActiveStatus);

            // The local flag flips only after the service confirms, so a false result or an
            // exception leaves the previous state shown.
            if (result)
            {
                schedule.IsActive = newActiveStatus;
                OnPropertyChanged(nameof(ScheduledReports));

                _logger.LogInformation("Статус расписания {ScheduleId} изменен на {Status}",
                    schedule.Id, schedule.IsActive);

                await _dialogService.ShowInfoAsync(
                    "Статус изменен",
                    $"Расписание {(schedule.IsActive ? "активировано" : "деактивировано")}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при изменении статуса расписания {ScheduleId}", schedule.Id);
            await _dialogService.ShowErrorAsync("Ошибка изменения статуса", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
