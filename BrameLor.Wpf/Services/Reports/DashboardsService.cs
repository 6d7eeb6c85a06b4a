/*
 * Wraps a REST API for dashboards and their widgets. Every method sends one HTTP request through
 * the shared HttpClient and maps the JSON reply to a model. Each method logs its call. Any
 * exception is logged and rethrown to the caller. Failure status codes are handled in three ways.
 * List, create and update throw on a non-success status. The single-item reads return null on one.
 * Both deletes return false on one. No state is kept between calls, so the methods can be called
 * in any order.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services.Reports.Models;

namespace BrameLor.Wpf.Services.Reports;

/// <summary>
/// Сервис для работы с дашбордами через REST API
/// Все методы работают с данными на сервере
/// </summary>
public class DashboardsService : IDashboardsService
{
    /// <summary>
    /// Every request uses a relative path such as "api/dashboards". The injected client therefore
    /// needs a BaseAddress, or HttpClient throws InvalidOperationException on each call.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<DashboardsService> _logger;

    public DashboardsService(HttpClient httpClient, ILogger<DashboardsService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<List<DashboardModel>> GetUserDashboardsAsync(long userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Запрос дашбордов для пользователя {UserId}", userId);
            
            // The user id is put in the query string, so the server filters the list, not this
            // client.
            var response = await _httpClient.GetAsync($"api/dashboards?userId={userId}", cancellationToken);
            // A non-success status throws HttpRequestException here. The catch below logs it and
            // rethrows it.
            response.EnsureSuccessStatusCode();

            var dashboards = await response.Content.ReadFromJsonAsync<List<DashboardModel>>(cancellationToken);
            
            _logger.LogInformation("Получено {Count} дашбордов", dashboards?.Count ?? 0);
            // A body of JSON null deserializes to null, and that null becomes an empty list here.
            // Callers never receive null from this method.
            return dashboards ?? new List<DashboardModel>();
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original stack trace. Because the catch takes every
            // Exception, cancellation through the token is also logged as an error before it
            // propagates.
            _logger.LogError(ex, "Ошибка при получении дашбордов");
            throw;
        }
    }

    public async Task<DashboardModel?> GetDashboardByIdAsync(Guid dashboardId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Запрос дашборда {DashboardId}", dashboardId);
            
            var response = await _httpClient.GetAsync($"api/dashboards/{dashboardId}", cancellationToken);
            // Any non-success status becomes null, not only 404. For example, a 500 also returns
            // null and logs "not found". Connection failures and bad JSON still throw.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Дашборд {DashboardId} не найден", dashboardId);
                return null;
            }

            var dashboard = await response.Content.ReadFromJsonAsync<DashboardModel>(cancellationToken);
            return dashboard;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении дашборда {DashboardId}", dashboardId);
            throw;
        }
    }

    public async Task<DashboardModel?> CreateDashboardAsync(string name, long ownerId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Создание дашборда '{DashboardName}' для пользователя {UserId}", name, ownerId);
            
            // The anonymous object is serialized as {"name":…,"ownerId":…}. Its property names
            // become the JSON field names the server receives.
            var request = new { name, ownerId };
            var response = await _httpClient.PostAsJsonAsync("api/dashboards", request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var dashboard = await response.Content.ReadFromJsonAsync<DashboardModel>(cancellationToken);
            // The model can be null if the server replies with a JSON null body. In that case the
            // log records an empty Id and the caller gets null.
            _logger.LogInformation("Дашборд создан с ID: {DashboardId}", dashboard?.Id);
            
            return dashboard;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании дашборда");
            throw;
        }
    }

    public async Task<DashboardModel?> UpdateDashboardAsync(Guid dashboardId, string name, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление дашборда {DashboardId}", dashboardId);
            
            // Only the name is sent. The id travels in the URL and identifies which dashboard
            // changes.
            var request = new { name };
            var response = await _httpClient.PutAsJsonAsync($"api/dashboards/{dashboardId}", request, cancellationToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<DashboardModel>(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении дашборда {DashboardId}", dashboardId);
            throw;
        }
    }

    public async Task<bool> DeleteDashboardAsync(Guid dashboardId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление дашборда {DashboardId}", dashboardId);
            
            var response = await _httpClient.DeleteAsync($"api/dashboards/{dashboardId}", cancellationToken);
            // Unlike create and update, a failed delete does not throw. The status is reduced to
            // false, while transport errors and cancellation still throw through the catch.
            var success = response.IsSuccessStatusCode;
            
            if (success)
                _logger.LogInformation("Дашборд {DashboardId} успешно удален", dashboardId);
            else
                _logger.LogWarning("Не удалось удалить дашборд {DashboardId}", dashboardId);
                
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении дашборда {DashboardId}", dashboardId);
            throw;
        }
    }

    public async Task<WidgetModel?> AddWidgetAsync(Guid dashboardId, string type, string config, string? position = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Добавление виджета типа '{WidgetType}' на дашборд {DashboardId}", type, dashboardId);
            
            // A null position is still written to the body as "position": null, because
            // PostAsJsonAsync does not skip null properties by default.
            var request = new { type, config, position };
            var response = await _httpClient.PostAsJsonAsync($"api/dashboards/{dashboardId}/widgets", request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var widget = await response.Content.ReadFromJsonAsync<WidgetModel>(cancellationToken);
            _logger.LogInformation("Виджет создан с ID: {WidgetId}", widget?.Id);
            
            return widget;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при добавлении виджета на дашборд {DashboardId}", dashboardId);
            throw;
        }
    }

    public async Task<WidgetModel?> UpdateWidgetAsync(Guid dashboardId, Guid widgetId, string? type = null, string? config = null, string? position = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Обновление виджета {WidgetId} на дашборде {DashboardId}", widgetId, dashboardId);
            
            // All three fields are always sent. Any left null appears as JSON null, so the caller
            // cannot leave a field out of the body.
            var request = new { type, config, position };
            var response = await _httpClient.PutAsJsonAsync($"api/dashboards/{dashboardId}/widgets/{widgetId}", request, cancellationToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<WidgetModel>(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении виджета {WidgetId}", widgetId);
            throw;
        }
    }

    public async Task<bool> DeleteWidgetAsync(Guid dashboardId, Guid widgetId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Удаление виджета {WidgetId} с дашборда {DashboardId}", widgetId, dashboardId);
            
            var response = await _httpClient.DeleteAsync($"api/dashboards/{dashboardId}/widgets/{widgetId}", cancellationToken);
            // This works like the dashboard delete. Any non-success status returns false and is
            // logged as a warning.
            var success = response.IsSuccessStatusCode;
            
            if (success)
                _logger.LogInformation("Виджет {WidgetId} успешно удален", widgetId);
            else
                _logger.LogWarning("Не удалось удалить виджет {WidgetId}", widgetId);
                
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении виджета {WidgetId}", widgetId);
            throw;
        }
    }

    public async Task<WidgetDataModel?> GetWidgetDataAsync(Guid dashboardId, Guid widgetId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Запрос данных для виджета {WidgetId} на дашборде {DashboardId}", widgetId, dashboardId);
            
            var response = await _httpClient.GetAsync($"api/dashboards/{dashboardId}/widgets/{widgetId}/data", cancellationToken);
            // Here too, any non-success status, including a server error, returns null and is
            // logged as "not found", not as an error.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Данные виджета {WidgetId} не найдены", widgetId);
                return null;
            }

            return await response.Content.ReadFromJsonAsync<WidgetDataModel>(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении данных виджета {WidgetId}", widgetId);
            throw;
        }
    }
}
