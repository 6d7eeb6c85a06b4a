/*
 * Fetches the dashboard layout, widget lists and project statistics from the server API over a
 * shared HttpClient. Each method sends one GET, deserializes the body with case-insensitive
 * property names, and turns any error status or exception into a null result. Callers must
 * therefore treat null as "no data" instead of expecting exceptions. The widget calls also write
 * the request, status and counts to the console.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Application.Dashboard.Common;
using BrameLor.Application.Projects.Common;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Сервис для работы с данными главной страницы через API
/// </summary>
public class MainDashboardService : IMainDashboardService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Case-insensitive, so server JSON in camelCase maps onto PascalCase properties. Only
    /// GetProjectsStatisticsAsync reads through this instance; the other methods build equal
    /// options on each call.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    public MainDashboardService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        _jsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Null covers an error status, a network failure and an unreadable body alike, so callers
    /// cannot tell these apart.
    /// </summary>
    public async Task<MainDashboardLayoutModel?> GetLayoutAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync("api/dashboard/layout");
            // Если макет не получен (например, тенант новый или пользователь сбросил настройки) - просто используем дефолтный
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            
            response.EnsureSuccessStatusCode();
            // A literal JSON null body also deserializes to null, which callers see the same as a
            // failure.
            var layout = await response.Content.ReadFromJsonAsync<MainDashboardLayoutModel>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            
            if (layout?.Widgets != null)
            {
                foreach (var widget in layout.Widgets)
                {
                }
            }
            return layout;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The count is passed unchanged in the query string, so any limit is up to the server.
    /// </summary>
    public async Task<IEnumerable<ProjectDto>?> GetRecentProjectsAsync(int count)
    {
        try
        {
            Console.WriteLine($"DEBUG: DashboardService.GetRecentProjectsAsync - запрос к api/dashboard/widgets/recent-projects?count={count}");
            var response = await _httpClient.GetAsync($"api/dashboard/widgets/recent-projects?count={count}");
            Console.WriteLine($"DEBUG: DashboardService.GetRecentProjectsAsync - статус ответа: {response.StatusCode}");
            
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read only to print it; the method still returns null.
                var errorContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"DEBUG: DashboardService.GetRecentProjectsAsync - ошибка: {errorContent}");
                return null;
            }
            
            response.EnsureSuccessStatusCode();
            var projects = await response.Content.ReadFromJsonAsync<IEnumerable<ProjectDto>>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // Count() enumerates the deserialized sequence once, just for logging. A JSON null
            // body gives null and prints 0.
            Console.WriteLine($"DEBUG: DashboardService.GetRecentProjectsAsync - получено проектов: {projects?.Count() ?? 0}");
            return projects;
        }
        catch (HttpRequestException httpEx)
        {
            Console.WriteLine($"DEBUG: DashboardService.GetRecentProjectsAsync - HttpRequestException: {httpEx.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"DEBUG: DashboardService.GetRecentProjectsAsync - Exception: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Follows the same request, logging and null-on-failure pattern as GetRecentProjectsAsync,
    /// against the task-list endpoint.
    /// </summary>
    public async Task<IEnumerable<TaskListItemDto>?> GetTaskListAsync(int count)
    {
        try
        {
            Console.WriteLine($"DEBUG: DashboardService.GetTaskListAsync - запрос к api/dashboard/widgets/task-list?count={count}");
            var response = await _httpClient.GetAsync($"api/dashboard/widgets/task-list?count={count}");
            Console.WriteLine($"DEBUG: DashboardService.GetTaskListAsync - статус ответа: {response.StatusCode}");
            
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"DEBUG: DashboardService.GetTaskListAsync - ошибка: {errorContent}");
                return null;
            }
            
            response.EnsureSuccessStatusCode();
            var tasks = await response.Content.ReadFromJsonAsync<IEnumerable<TaskListItemDto>>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            Console.WriteLine($"DEBUG: DashboardService.GetTaskListAsync - получено задач: {tasks?.Count() ?? 0}");
            return tasks;
        }
        catch (HttpRequestException httpEx)
        {
            Console.WriteLine($"DEBUG: DashboardService.GetTaskListAsync - HttpRequestException: {httpEx.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"DEBUG: DashboardService.GetTaskListAsync - Exception: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Follows the same pattern again, against the activity-stream endpoint. A non-success status
    /// is logged with its body and returns null.
    /// </summary>
    public async Task<IEnumerable<ActivityStreamItemDto>?> GetActivityStreamAsync(int count)
    {
        try
        {
            Console.WriteLine($"DEBUG: DashboardService.GetActivityStreamAsync - запрос к api/dashboard/widgets/activity-stream?count={count}");
            var response = await _httpClient.GetAsync($"api/dashboard/widgets/activity-stream?count={count}");
            Console.WriteLine($"DEBUG: DashboardService.GetActivityStreamAsync - статус ответа: {response.StatusCode}");
            
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"DEBUG: DashboardService.GetActivityStreamAsync - ошибка: {errorContent}");
                return null;
            }
            
            response.EnsureSuccessStatusCode();
            var activities = await response.Content.ReadFromJsonAsync<IEnumerable<ActivityStreamItemDto>>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            Console.WriteLine($"DEBUG: DashboardService.GetActivityStreamAsync - получено активностей: {activities?.Count() ?? 0}");
            return activities;
        }
        catch (HttpRequestException httpEx)
        {
            Console.WriteLine($"DEBUG: DashboardService.GetActivityStreamAsync - HttpRequestException: {httpEx.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"DEBUG: DashboardService.GetActivityStreamAsync - Exception: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Unlike the widget calls, this one throws on an error status through EnsureSuccessStatusCode
    /// and relies on the catch below to turn that into null. As a result, no response body is
    /// printed for it.
    /// </summary>
    public async Task<ProjectsStatisticsDto?> GetProjectsStatisticsAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync("api/dashboard/statistics");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            // Reads the whole body as a string first, then deserializes it with the shared
            // options. An empty or malformed body throws JsonException, which also becomes null.
            var statistics = JsonSerializer.Deserialize<ProjectsStatisticsDto>(content, _jsonSerializerOptions);
            return statistics;
        }
        catch (Exception ex)
        {
            // Only the exception message is printed, without the type or stack trace.
            Console.WriteLine($"Error getting project statistics: {ex.Message}");
            return null;
        }
    }
}
