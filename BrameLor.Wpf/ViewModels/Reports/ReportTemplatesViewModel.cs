/*
 * Backs a report templates screen: it loads the current user's templates from the reports service
 * into an observable list, and lets the user generate a report from a template, create one, rename
 * one or delete one through dialog prompts. Loading, generating and creating read the user id from
 * the current-user service and stop when there is none. IsLoading is shared by every operation:
 * only the load checks it before starting, and each try block's finally clears it. After a
 * successful service call the list is changed in place and HasNoTemplates is recalculated, so
 * nothing is reloaded.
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
/// ViewModel для управления шаблонами отчетов
/// Позволяет создавать, редактировать и удалять шаблоны отчетов
/// </summary>
public class ReportTemplatesViewModel : ViewModelBase
{
    private readonly IReportsService _reportsService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDialogService _dialogService;
    private readonly ILogger<ReportTemplatesViewModel> _logger;

    /// <summary>
    /// Load, create and delete all change this one instance in place; only the Templates setter
    /// replaces it.
    /// </summary>
    private ObservableCollection<ReportTemplateModel> _templates = new();
    private ReportTemplateModel? _selectedTemplate;
    /// <summary>
    /// Starts true, so the list counts as empty until the first load fills it.
    /// </summary>
    private bool _hasNoTemplates = true;

    public ObservableCollection<ReportTemplateModel> Templates
    {
        get => _templates;
        set
        {
            // Only a whole new collection passes through here. Clear, Add and Remove bypass this
            // setter, which is why the other methods set HasNoTemplates themselves.
            SetProperty(ref _templates, value);
            HasNoTemplates = !_templates.Any();
        }
    }

    public ReportTemplateModel? SelectedTemplate
    {
        get => _selectedTemplate;
        set => SetProperty(ref _selectedTemplate, value);
    }

    public bool HasNoTemplates
    {
        get => _hasNoTemplates;
        set => SetProperty(ref _hasNoTemplates, value);
    }

    public ICommand GenerateReportCommand { get; }
    public ICommand CreateTemplateCommand { get; }
    public ICommand EditTemplateCommand { get; }
    public ICommand DeleteTemplateCommand { get; }
    public ICommand RefreshCommand { get; }

    public ReportTemplatesViewModel(
        IReportsService reportsService,
        ICurrentUserService currentUserService,
        IDialogService dialogService,
        ILogger<ReportTemplatesViewModel> logger)
    {
        _reportsService = reportsService;
        _currentUserService = currentUserService;
        _dialogService = dialogService;
        _logger = logger;

        // Generating needs only a selection. Editing and deleting also require the selected
        // template's OwnerId to equal the current user's id, so they are disabled for a template
        // owned by someone else.
        GenerateReportCommand = new AsyncRelayCommand(
            async () => await GenerateReportAsync(SelectedTemplate),
            () => SelectedTemplate != null);

        CreateTemplateCommand = new AsyncRelayCommand(async () => await CreateTemplateAsync());

        EditTemplateCommand = new AsyncRelayCommand(
            async () => await EditTemplateAsync(SelectedTemplate),
            () => SelectedTemplate != null && SelectedTemplate.OwnerId == _currentUserService.UserId);

        DeleteTemplateCommand = new AsyncRelayCommand(
            async () => await DeleteTemplateAsync(SelectedTemplate),
            () => SelectedTemplate != null && SelectedTemplate.OwnerId == _currentUserService.UserId);

        // Refresh uses the same load path as InitializeAsync, so it does nothing while another
        // operation holds IsLoading.
        RefreshCommand = new AsyncRelayCommand(async () => await LoadTemplatesAsync());
    }

    /// <summary>
    /// The constructor loads nothing, so the list stays empty until this method or RefreshCommand
    /// runs.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadTemplatesAsync();
    }

    /// <summary>
    /// Загружает список шаблонов отчетов
    /// </summary>
    private async Task LoadTemplatesAsync()
    {
        // Guards against overlapping work. Because the other operations also set IsLoading, a
        // refresh during report generation returns without doing anything.
        if (IsLoading) return;

        var userId = _currentUserService.UserId;
        // Without a signed-in user nothing is fetched and the current list is kept. A warning is
        // logged, but no dialog is shown.
        if (!userId.HasValue)
        {
            _logger.LogWarning("Невозможно загрузить шаблоны отчетов: пользователь не авторизован");
            return;
        }

        try
        {
            IsLoading = true;

            _logger.LogInformation("Загрузка шаблонов отчетов для пользователя {UserId}", userId);

            var templates = await _reportsService.GetTemplatesAsync(userId.Value);

            // Clearing happens only after the fetch has returned, so a failing fetch leaves the
            // previous entries in place.
            Templates.Clear();
            foreach (var template in templates)
            {
                Templates.Add(template);
            }

            // Clear and Add go through the getter, not the setter, so the empty flag must be
            // recalculated here.
            HasNoTemplates = !Templates.Any();

            _logger.LogInformation("Загружено {Count} шаблонов отчетов", Templates.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке шаблонов отчетов");
            // The user sees only the exception message; the full exception goes to the log.
            await _dialogService.ShowErrorAsync("Ошибка загрузки шаблонов", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Генерирует отчет по шаблону
    /// </summary>
    private async Task GenerateReportAsync(ReportTemplateModel? template)
    {
        // The null-template and missing-user cases return before the try block, so IsLoading is
        // left untouched.
        if (template == null) return;

        var userId = _currentUserService.UserId;
        if (!userId.HasValue) return;

        try
        {
            _logger.LogInformation("Генерация отчета по шаблону '{TemplateName}' (ID: {TemplateId})",
                template.Name, template.Id);

            // Подтверждение генерации
            var confirmed = await _dialogService.ShowConfirmationDialogAsync(
                $"Сгенерировать отчет по шаблону '{template.Name}'?",
                "Генерация отчета");

            // Declining returns from inside the try block, and the finally block still sets
            // IsLoading to false.
            if (!confirmed) return;

            IsLoading = true;

            // Параметры генерации (можно расширить диалогом выбора параметров)
            var parameters = new Dictionary<string, object>();

            // The date range comes from a case-insensitive substring test on the raw config text;
            // the config is not parsed. A config built by CreateTemplateAsync for TimeLogEntries
            // or Tasks contains "Time" or "Date", so it gets from = today minus 30 days and to =
            // today, both as UTC yyyy-MM-dd strings. A Projects config contains neither word and
            // gets no parameters.
            if (template.Config.ToLower().Contains("time") || template.Config.ToLower().Contains("date"))
            {
                // Устанавливаем период за последние 30 дней по умолчанию
                parameters["from"] = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-dd");
                parameters["to"] = DateTime.UtcNow.ToString("yyyy-MM-dd");
            }

            // The export format is always json and GeneratedBy is always the current user. The
            // parameters dictionary may be empty.
            var request = new GenerateReportRequestModel
            {
                TemplateId = template.Id,
                GeneratedBy = userId.Value,
                Parameters = parameters,
                ExportFormat = "json"
            };

            var report = await _reportsService.GenerateReportAsync(request);

            // A null result ends quietly, with no log entry and no message.
            if (report != null)
            {
                _logger.LogInformation("Отчет успешно сгенерирован: ID={ReportId}, Статус={Status}",
                    report.Id, report.Status);

                await _dialogService.ShowInfoAsync(
                    "Отчет сгенерирован",
                    $"Отчет '{template.Name}' успешно создан!\n\n" +
                    $"ID: {report.Id}\n" +
                    $"Статус: {report.Status}\n\n" +
                    $"Вы можете найти его в разделе 'История отчетов'.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при генерации отчета по шаблону {TemplateId}", template.Id);
            await _dialogService.ShowErrorAsync("Ошибка генерации отчета", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Создает новый шаблон отчета
    /// </summary>
    private async Task CreateTemplateAsync()
    {
        // A signed-in user is required because the new template is owned by that user id.
        var userId = _currentUserService.UserId;
        if (!userId.HasValue) return;

        try
        {
            _logger.LogInformation("Создание нового шаблона отчета пользователем {UserId}", userId);

            // Простой диалог создания шаблона
            var templateName = await _dialogService.ShowInputDialogAsync(
                "Введите название шаблона отчета:",
                "Создание шаблона",
                "Мой отчет");

            // Cancelling or entering a blank name stops before any service call.
            if (string.IsNullOrWhiteSpace(templateName)) return;

            // Выбор источника данных
            var dataSourceDialog = await _dialogService.ShowInputDialogAsync(
                "Выберите источник данных:\n1. TimeLogEntries (Трудозатраты)\n2. Projects (Проекты)\n3. Tasks (Задачи)",
                "Источник данных",
                "1");

            if (string.IsNullOrWhiteSpace(dataSourceDialog)) return;

            // Trimmed input matches either the menu number or the exact source name. Matching is
            // case-sensitive, so " 2 " gives Projects, while "projects" maps to null and shows an
            // error.
            var dataSource = dataSourceDialog.Trim() switch
            {
                "1" or "TimeLogEntries" => "TimeLogEntries",
                "2" or "Projects" => "Projects",
                "3" or "Tasks" => "Tasks",
                _ => null
            };

            if (dataSource == null)
            {
                await _dialogService.ShowErrorAsync("Ошибка", "Неверный выбор источника данных");
                return;
            }

            // Создаем простую config (JSON)
            var fields = dataSource switch
            {
                "TimeLogEntries" => new[] { "UserName", "TaskTitle", "ProjectName", "TimeSpent", "Date" },
                "Projects" => new[] { "ProjectName", "TotalTasks", "CompletedTasks", "Progress", "TotalMembers" },
                "Tasks" => new[] { "Date", "CreatedTasks", "CompletedTasks" },
                _ => new[] { "Date", "Value" }
            };

            // Builds the config JSON by string interpolation from the fixed field list of the
            // chosen source. For Tasks it yields
            // {"dataSource":"Tasks","fields":["Date","CreatedTasks","CompletedTasks"],"description":"..."}.
            // The template name is passed separately and is not part of the config.
            // GenerateReportAsync later searches this text for time or date.
            var config = $@"{{""dataSource"":""{dataSource}"",""fields"":[{string.Join(",", fields.Select(f => $@"""{f}"""))}],""description"":""Пользовательский отчет""}}";

            // IsLoading is set only after the prompts are finished, just before the service call.
            IsLoading = true;

            // New templates are always private and owned by the current user, which puts them
            // under the ownership rule of the edit and delete commands.
            var template = await _reportsService.CreateTemplateAsync(
                templateName,
                config,
                isShared: false,
                ownerId: userId.Value);

            if (template != null)
            {
                // The returned template is appended instead of reloading, so the list grows by one
                // and cannot be empty afterwards.
                Templates.Add(template);
                HasNoTemplates = false;

                _logger.LogInformation("Шаблон отчета '{TemplateName}' успешно создан (ID: {TemplateId})",
                    templateName, template.Id);

                await _dialogService.ShowInfoAsync(
                    "Шаблон создан",
                    $"Шаблон '{templateName}' успешно создан!\n\n" +
                    $"Источник данных: {dataSource}\n" +
                    $"Полей: {fields.Length}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании шаблона отчета");
            await _dialogService.ShowErrorAsync("Ошибка создания шаблона", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Редактирует шаблон отчета
    /// </summary>
    private async Task EditTemplateAsync(ReportTemplateModel? template)
    {
        if (template == null) return;

        // Repeats the ownership rule from the command's can-execute check, so this method shows an
        // access-denied message on its own instead of calling the service.
        if (template.OwnerId != _currentUserService.UserId)
        {
            await _dialogService.ShowErrorAsync("Доступ запрещен",
                "Вы не можете редактировать чужие шаблоны.");
            return;
        }

        try
        {
            _logger.LogInformation("Редактирование шаблона отчета '{TemplateName}' (ID: {TemplateId})",
                template.Name, template.Id);

            // Простой диалог редактирования (только название)
            var newName = await _dialogService.ShowInputDialogAsync(
                "Введите новое название шаблона:",
                "Редактирование шаблона",
                template.Name);

            // A cancelled, blank or unchanged name stops here. Only the name can be edited; Config
            // and IsShared are sent back as they were.
            if (string.IsNullOrWhiteSpace(newName) || newName == template.Name) return;

            IsLoading = true;

            var result = await _reportsService.UpdateTemplateAsync(
                template.Id,
                newName,
                template.Config,
                template.IsShared);

            // The local model is renamed only when the service reports success. On false, the old
            // name stays and no message is shown.
            if (result)
            {
                // Обновляем локально
                template.Name = newName;
                // Renaming an item does not change the collection itself, so a change for
                // Templates is raised by hand.
                OnPropertyChanged(nameof(Templates));

                _logger.LogInformation("Шаблон отчета {TemplateId} успешно обновлен", template.Id);

                await _dialogService.ShowInfoAsync(
                    "Шаблон обновлен",
                    $"Шаблон успешно переименован в '{newName}'");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при редактировании шаблона отчета {TemplateId}", template.Id);
            await _dialogService.ShowErrorAsync("Ошибка редактирования шаблона", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Удаляет шаблон отчета
    /// </summary>
    private async Task DeleteTemplateAsync(ReportTemplateModel? template)
    {
        // A null template returns before the try block and before any confirmation dialog.
        if (template == null) return;

        try
        {
            var confirmed = await _dialogService.ShowConfirmationDialogAsync(
                $"Вы действительно хотите удалить шаблон '{template.Name}'?",
                "Подтверждение удаления");

            if (!confirmed) return;

            IsLoading = true;

            _logger.LogInformation("Удаление шаблона отчета {TemplateId}", template.Id);

            var result = await _reportsService.DeleteTemplateAsync(template.Id);

            if (result)
            {
                // Removes the same instance that was passed in. With a false result the item stays
                // and the user gets no message.
                Templates.Remove(template);
                HasNoTemplates = !Templates.Any();

                _logger.LogInformation("Шаблон отчета {TemplateId} успешно удален", template.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении шаблона отчета {TemplateId}", template.Id);
            await _dialogService.ShowErrorAsync("Ошибка удаления шаблона", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
