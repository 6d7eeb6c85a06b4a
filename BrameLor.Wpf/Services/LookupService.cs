using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Users.Common;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Получает и ЩЕДРО кэширует справочники с сервера для Wpf.
/// </summary>
public class LookupService : ILookupService
{
    #region ================== Dependencies & Fields ==================

    private readonly HttpClient _httpClient;
    private readonly ILookupCache _lookupCache;
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    #endregion
    #region ================== Private Network Loaders (Сетевой уровень) ==================

    // Эти методы просто качают данные.
    // Остальную логику и потокобезопасность берет на себя Cache.

    private async Task<IReadOnlyList<TaskStatusDto>> LoadStatusesFromNetworkAsync()
    {
        try
        {
            // Relative path, so _httpClient must have a BaseAddress set.
            var response = await _httpClient.GetAsync("api/lookups/task-statuses").ConfigureAwait(false);

            // Checked before EnsureSuccessStatusCode so an expired session surfaces as
            // UnauthorizedAccessException rather than surfacing as a network error below.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException("Сессия истекла при загрузке статусов задач.");
            }

            response.EnsureSuccessStatusCode();

            var takeStatuses = await response.Content
                .ReadFromJsonAsync<List<TaskStatusDto>>(_jsonSerializerOptions)
                .ConfigureAwait(false);

            // A JSON null body becomes an empty list rather than null.
            return takeStatuses ?? [];
        }
        catch (UnauthorizedAccessException)
        {
            // Rethrown so the catch below does not turn an expired session into an empty list.
            throw;
        }
        catch (HttpRequestException)
        {
            // Сеть моргнула или сервер упал — пробрасываем ошибку, чтобы кэш не сохранил пустоту
            throw;
        }
    }

    private async Task<IReadOnlyList<PriorityDto>> LoadPrioritiesFromNetworkAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync("api/lookups/priorities").ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException("Сессия истекла при загрузке приоритетов.");
            }

            response.EnsureSuccessStatusCode();

            var takePriorities = await response.Content
                .ReadFromJsonAsync<List<PriorityDto>>(_jsonSerializerOptions)
                .ConfigureAwait(false);

            return takePriorities ?? [];
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch (HttpRequestException)
        {
            // Network and non-success status errors are rethrown, so the cache keeps no empty list.
            throw;
        }
    }

    private async Task<IReadOnlyList<UserDto>> LoadUsersFromNetworkAsync()
    {
        try
        {
            // 401 is thrown, other HTTP failures give an empty list.
            var response = await _httpClient.GetAsync("api/users").ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException("Сессия истекла при загрузке пользователей.");
            }

            response.EnsureSuccessStatusCode();

            var takeUsers = await response.Content
                .ReadFromJsonAsync<List<UserDto>>(_jsonSerializerOptions)
                .ConfigureAwait(false);

            return takeUsers ?? [];
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch (HttpRequestException)
        {
            return Array.Empty<UserDto>();
        }
    }
    #endregion
    public LookupService(HttpClient httpClient, ILookupCache lookupCache)
    {
        _httpClient = httpClient;
        _lookupCache = lookupCache;

        // Case-insensitive matching so server camelCase names bind to PascalCase DTO properties.
        _jsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    #region ================== Public Methods (Вызывается из ДВМ)==================

    /// <summary>
    /// Получить список приоритетов (с поддержкой щедрого RAM-кэширования).
    /// </summary>
    /// <param name="forceRefresh">
    /// Если true — всегда идет на сервер (например, при заходе в Настройки). 
    /// Если false — отдает из памяти, если данные свежее 1 часа.
    /// </param>
    /// <returns>Коллекция доступных приоритетов.</returns>
    public async Task<IEnumerable<PriorityDto>> GetPrioritiesAsync(bool forceRefresh = false)
    {
        // The loader is passed as a method group; the cache decides whether it runs at all.
        return await _lookupCache
            .GetPrioritiesAsync(LoadPrioritiesFromNetworkAsync, forceRefresh)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// Получить список статусов задач (с поддержкой щедрого RAM-кэширования).
    /// </summary>
    /// <param name="forceRefresh">
    /// Если true — всегда идет на сервер. 
    /// Если false — отдает из памяти, если данные свежее 1 часа.
    /// </param>
    /// <returns>Коллекция статусов задач.</returns>
    public async Task<IEnumerable<TaskStatusDto>> GetTaskStatusesAsync(bool forceRefresh = false)
    {
        return await _lookupCache
            .GetTaskStatusesAsync(LoadStatusesFromNetworkAsync, forceRefresh)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Получить список пользователей (с поддержкой щедрого RAM-кэширования).
    /// </summary>
    /// <param name="forceRefresh">
    /// Если true — всегда идет на сервер. 
    /// Если false — отдает из памяти, если данные свежее 10 минут.
    /// </param>
    /// <param name="activeOnly">If true, only users whose account is active.</param>
    /// <returns>Коллекция пользователей (UserDto).</returns>
    public async Task<IEnumerable<UserDto>> GetUsersAsync(bool forceRefresh = false, bool activeOnly = false)
    {
        // Users expire after 10 minutes, statuses and priorities after an hour.
        var users = await _lookupCache.GetUsersAsync(LoadUsersFromNetworkAsync, forceRefresh
            ).ConfigureAwait(false);
        return activeOnly ? users.Where(u => u.IsActive) : users;
    }

    #endregion
}
