/*
 * Wraps a REST reports API over an injected HttpClient, covering report templates, report
 * generation and history, export, and report schedules. Each method logs the request, makes one
 * HTTP call to a relative path, so the client needs a BaseAddress, and reads the JSON reply into
 * the shared models. Failures are logged and rethrown, so callers must handle network, HTTP, JSON
 * and cancellation errors. Most methods turn a non-success status into an exception through
 * EnsureSuccessStatusCode; GetTemplateByIdAsync and DeleteTemplateAsync instead return null or
 * false. The injected client and logger are the only state, and every call shares them.
 */
using System.Net.Http;
using System.Net.Http.Json;
using BrameLor.Wpf.Services.Reports.Models;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.Reports;

/// <summary>
/// Сервис для работы с отчетами и шаблонами
/// </summary>
public class ReportsService : IReportsService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ReportsService> _logger;

    /// <summary>
    /// Stores both dependencies as given; nothing is validated here.
    /// </summary>
    public ReportsService(HttpClient httpClient, ILogger<ReportsService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Получить все шаблоны отчетов для пользователя
    /// </summary>
    public async Task<List<ReportTemplateModel>> GetTemplatesAsync(long userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Запрос шаблонов отчетов для пользователя {UserId}", userId);

            // userId goes into the query string in decimal form, e.g. 42 gives
            // api/reports/templates?userId=42.
            var response = await _httpClient.GetAsync($"api/reports/templates?userId={userId}", cancellationToken);
            // A non-2xx reply throws HttpRequestException here, which the catch below logs and
            // rethrows.
            response.EnsureSuccessStatusCode();

            // A body of JSON null yields an empty list, so a successful call always hands back a
            // non-null list.
            var templates = await response.Content.ReadFromJsonAsync<List<ReportTemplateModel>>(cancellationToken)
                ?? new List<ReportTemplateModel>();

            _logger.LogInformation("Получено {Count} шаблонов отчетов", templates.Count);
            return templates;
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original stack trace; OperationCanceledException from the
            // token is also caught here and logged as an error before it propagates.
            _logger.LogError(ex, "Ошибка при получении шаблонов отчетов");
            throw;
        }
    }

    /// <summary>
    /// Получить конкретный шаблон по ID
    /// </summary>
    public async Task<ReportTemplateModel?> GetTemplateByIdAsync(Guid templateId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Запрос шаблона отчета {TemplateId}", templateId);

            // The Guid is formatted in its hyphenated 36-character form as the last path segment.
            var response = await _httpClient.GetAsync($"api/reports/templates/{templateId}", cancellationToken);

            // Every non-success status, 404 or otherwise, is logged as not found and gives null
            // rather than an exception.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Шаблон отчета {TemplateId} не найден", templateId);
                return null;
            }

            // Can still return null when the body is JSON null; transport and parse errors go to
            // the catch and are rethrown.
            return await response.Content.ReadFromJsonAsync<ReportTemplateModel>(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении шаблона отчета {TemplateId}", templateId);
            throw;
        }
    }

    /// <summary>
    /// Создать новый шаблон отчета
    /// </summary>
    public async Task<ReportTemplateModel?> CreateTemplateAsync(ReportTemplateModel template, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Создание шаблона отчета '{TemplateName}'", template.Name);
            // An anonymous object is posted, so only name, config, ownerId and isShared are sent;
            // the model's Id and timestamps are left out of the body.
            var response = await _httpClient.PostAsJsonAsync(
                "api/reports/templates",
                new { name = template.Name, config = template.Config, ownerId = template.OwnerId, isShared = template.IsShared },
                cancellationToken);

            response.EnsureSuccessStatusCode();

            // Read with the web JSON defaults, so camelCase reply fields bind to the PascalCase
            // model properties.
            var created = await response.Content.ReadFromJsonAsync<ReportTemplateModel>(cancellationToken);
            // created?.Id keeps the log from throwing on a JSON null reply; that null is still
            // returned to the caller.
            _logger.LogInformation("Шаблон отчета создан с ID: {TemplateId}", created?.Id);

            return created;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании шаблона отчета");
            throw;
        }
    }

    /// <summary>
    /// Обновить существующий шаблон отчета
    /// </summary>
    public async Task<ReportTemplateModel?> UpdateTemplateAsync(ReportTemplateModel template, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление шаблона отчета {TemplateId}", template.Id);

            // The id travels in the path, and the body holds only name, config and isShared.
            var response = await _httpClient.PutAsJsonAsync(
                $"api/reports/templates/{template.Id}",
                new { name = template.Name, config = template.Config, isShared = template.IsShared },
                cancellationToken);

            // A failure status throws here before the body is read, so an error body is never
            // parsed as a template.
            response.EnsureSuccessStatusCode();

            // Returns the server's copy of the template, or null for a JSON null body.
            var updated = await response.Content.ReadFromJsonAsync<ReportTemplateModel>(cancellationToken);
            
            return updated;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении шаблона отчета {TemplateId}", template.Id);
            throw;
        }
    }

    /// <summary>
    /// Удалить шаблон отчета
    /// </summary>
    public async Task<bool> DeleteTemplateAsync(Guid templateId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление шаблона отчета {TemplateId}", templateId);

            // The Guid goes into the path; no request body is sent.
            var response = await _httpClient.DeleteAsync($"api/reports/templates/{templateId}", cancellationToken);

            // A failure status returns false instead of throwing; only transport errors and
            // cancellation reach the catch.
            var success = response.IsSuccessStatusCode;

            if (success)
            {
                _logger.LogInformation("Шаблон отчета {TemplateId} успешно удален", templateId);
            }
            else
            {
                _logger.LogWarning("Не удалось удалить шаблон отчета {TemplateId}", templateId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении шаблона отчета {TemplateId}", templateId);
            throw;
        }
    }

    /// <summary>
    /// Сгенерировать новый отчет
    /// </summary>
    public async Task<ReportModel?> GenerateReportAsync(GenerateReportRequestModel request, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Генерация отчета по шаблону {TemplateId} для пользователя {UserId}",
                request.TemplateId, request.GeneratedBy);

            // The whole request model is serialized, including a null TemplateId written as JSON
            // null, and the Parameters dictionary, whose object values are written by their
            // runtime types.
            var response = await _httpClient.PostAsJsonAsync("api/reports/generate", request, cancellationToken);
            response.EnsureSuccessStatusCode();

            // Data is declared as object, so whatever the reply holds there is deserialized as a
            // JsonElement rather than a typed value.
            var report = await response.Content.ReadFromJsonAsync<ReportModel>(cancellationToken);
            _logger.LogInformation("Отчет сгенерирован с ID: {ReportId}", report?.Id);

            return report;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при генерации отчета");
            throw;
        }
    }

    /// <summary>
    /// Получить историю отчетов
    /// </summary>
    public async Task<List<ReportModel>> GetReportHistoryAsync(long userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Запрос истории отчетов для пользователя {UserId}", userId);

            // Same pattern as GetTemplatesAsync: the user id goes in the query, a failure status
            // throws, and JSON null becomes an empty list.
            var response = await _httpClient.GetAsync($"api/reports/history?userId={userId}", cancellationToken);
            response.EnsureSuccessStatusCode();

            var reports = await response.Content.ReadFromJsonAsync<List<ReportModel>>(cancellationToken)
                ?? new List<ReportModel>();

            _logger.LogInformation("Получено {Count} отчетов в истории", reports.Count);
            return reports;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении истории отчетов");
            throw;
        }
    }

    /// <summary>
    /// Экспортировать отчет в файл
    /// </summary>
    public async Task<bool> ExportReportAsync(Guid reportId, string format, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Экспорт отчета {ReportId} в формат {Format}", reportId, format);

            // The format string is placed into the query as given, e.g. "pdf" gives
            // api/reports/{id}/export?format=pdf; the POST carries no content.
            var response = await _httpClient.PostAsync($"api/reports/{reportId}/export?format={format}", null, cancellationToken);
            response.EnsureSuccessStatusCode();

            _logger.LogInformation("Отчет {ReportId} успешно экспортирован", reportId);
            // The reply body is not read; since a failure status throws above, the method returns
            // true or throws, never false.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при экспорте отчета {ReportId}", reportId);
            throw;
        }
    }

    /// <summary>
    /// Получить список запланированных отчетов
    /// </summary>
    public async Task<List<ScheduledReportModel>> GetScheduledReportsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Запрос списка запланированных отчетов");

            // No user id is sent, unlike the template and history queries.
            var response = await _httpClient.GetAsync("api/scheduled-reports", cancellationToken);
            response.EnsureSuccessStatusCode();

            // JSON null becomes an empty list, as in the other list queries.
            var schedules = await response.Content.ReadFromJsonAsync<List<ScheduledReportModel>>(cancellationToken)
                ?? new List<ScheduledReportModel>();

            _logger.LogInformation("Получено {Count} запланированных отчетов", schedules.Count);
            return schedules;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении запланированных отчетов");
            throw;
        }
    }

    /// <summary>
    /// Создать расписание генерации отчета
    /// </summary>
    public async Task<ScheduledReportModel?> CreateScheduledReportAsync(
        Guid templateId,
        string cronExpression,
        Dictionary<string, object>? parameters,
        string? recipients,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Создание расписания отчета для шаблона {TemplateId}", templateId);

            // Body fields are named templateId, cronExpression, parameters and recipients; null
            // parameters or recipients are still written, as JSON null, with the default
            // serializer options.
            var request = new
            {
                templateId = templateId,
                cronExpression = cronExpression,
                parameters = parameters,
                recipients = recipients
            };

            var response = await _httpClient.PostAsJsonAsync("api/scheduled-reports", request, cancellationToken);
            response.EnsureSuccessStatusCode();

            // The reply binds to ScheduledReportModel; a JSON null reply is logged as success and
            // returned as null.
            var schedule = await response.Content.ReadFromJsonAsync<ScheduledReportModel>(cancellationToken);
            _logger.LogInformation("Расписание отчета успешно создано");

            return schedule;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании расписания отчета");
            throw;
        }
    }

    /// <summary>
    /// Обновить настройки запланированного отчета
    /// </summary>
    public async Task<ScheduledReportModel?> UpdateScheduledReportAsync(UpdateScheduledReportModel schedule, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление запланированного отчета {ScheduleId}", schedule.Id);

            // The full update model is sent, so Id appears both in the path and in the body, along
            // with the cron expression, the recipients array and the active flag.
            var response = await _httpClient.PutAsJsonAsync($"api/scheduledreports/{schedule.Id}", schedule, cancellationToken);
            response.EnsureSuccessStatusCode();

            var updated = await response.Content.ReadFromJsonAsync<ScheduledReportModel>(cancellationToken);
            // Logs the id taken from the reply, not from the request, so a JSON null reply logs a
            // null id.
            _logger.LogInformation("Запланированный отчет {ScheduleId} успешно обновлен", updated?.Id);

            return updated;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении запланированного отчета {ScheduleId}", schedule.Id);
            throw;
        }
    }

    /// <summary>
    /// Удалить запланированный отчет
    /// </summary>
    public async Task<bool> DeleteScheduledReportAsync(Guid scheduleId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление расписания отчета {ScheduleId}", scheduleId);

            var response = await _httpClient.DeleteAsync($"api/scheduled-reports/{scheduleId}", cancellationToken);
            // A failure status throws here, so the method returns true or throws, never false.
            response.EnsureSuccessStatusCode();

            _logger.LogInformation("Расписание отчета {ScheduleId} успешно удалено", scheduleId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении расписания отчета {ScheduleId}", scheduleId);
            throw;
        }
    }

    /// <summary>
    /// Включить/выключить автоматическую генерацию
    /// </summary>
    public async Task<bool> ToggleScheduleActiveAsync(Guid scheduleId, bool isActive, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Изменение статуса расписания {ScheduleId} на {IsActive}", scheduleId, isActive);

            // Interpolation formats the bool as True or False, e.g. isActive false gives
            // ?isActive=False; the PATCH has no body.
            var response = await _httpClient.PatchAsync($"api/scheduled-reports/{scheduleId}/toggle?isActive={isActive}", null, cancellationToken);
            response.EnsureSuccessStatusCode();

            _logger.LogInformation("Статус расписания {ScheduleId} изменен на {IsActive}", scheduleId, isActive);
            // As with export, true only means the server returned a success status.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при изменении статуса расписания {ScheduleId}", scheduleId);
            throw;
        }
    }

    /// <summary>
    /// Создать новый шаблон отчета (упрощенная версия с параметрами)
    /// </summary>
    public async Task<ReportTemplateModel?> CreateTemplateAsync(
        string name,
        string config,
        bool isShared,
        long ownerId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Создание шаблона отчета '{Name}'", name);

            // The body holds name, config and isShared, posted to the same endpoint as the
            // model-based overload.
            var request = new
            {
                name = name,
                config = config,
                isShared = isShared
            };

            var response = await _httpClient.PostAsJsonAsync("api/reports/templates", request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var template = await response.Content.ReadFromJsonAsync<ReportTemplateModel>(cancellationToken);
            // Logs the requested name rather than an id from the reply, so success is logged even
            // for a JSON null reply, which is returned as null.
            _logger.LogInformation("Шаблон отчета '{Name}' успешно создан", name);

            return template;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании шаблона отчета");
            throw;
        }
    }

    /// <summary>
    /// Обновить существующий шаблон отчета (упрощенная версия)
    /// </summary>
    public async Task<bool> UpdateTemplateAsync(
        Guid templateId,
        string name,
        string config,
        bool isShared,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление шаблона отчета {TemplateId}", templateId);

            var request = new
            {
                name = name,
                config = config,
                isShared = isShared
            };

            // Same endpoint and body shape as the model-based UpdateTemplateAsync, but the reply
            // body is never read.
            var response = await _httpClient.PutAsJsonAsync($"api/reports/templates/{templateId}", request, cancellationToken);
            response.EnsureSuccessStatusCode();

            _logger.LogInformation("Шаблон отчета {TemplateId} успешно обновлен", templateId);
            // Returns bool rather than the updated template; callers that need the server's copy
            // use the model-based overload.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении шаблона отчета {TemplateId}", templateId);
            throw;
        }
    }
}
