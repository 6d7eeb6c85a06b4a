/*
 * Wraps the server's project-membership endpoints under api/projects/{projectId}/members: listing
 * members, adding, removing and changing a member's role, and listing the roles that can be
 * assigned. Each method logs, sends one request through the shared HttpClient, and turns a
 * non-success status or a thrown exception into a neutral result: an empty collection for reads
 * and false for writes. None of them throws to the caller. A caller therefore cannot tell a failed
 * load from a project with no members or roles, and must rely on the logs for the reason. The two
 * read methods share one case-insensitive JsonSerializerOptions instance built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Serilog;

namespace BrameLor.Wpf.Services
{
    /// <summary>
    /// Сервис для работы с участниками проектов
    /// </summary>
    public class ProjectMemberService : IProjectMemberService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<ProjectMemberService> _logger;
        /// <summary>
        /// Built once and reused by both read methods; case-insensitive matching lets camelCase
        /// property names from the server bind to the PascalCase model properties.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        public ProjectMemberService(HttpClient httpClient, ILogger<ProjectMemberService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
            _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        }

        /// <summary>
        /// Получить участников проекта
        /// </summary>
        public async Task<IReadOnlyCollection<ProjectMemberModel>> GetMembersAsync(Guid projectId)
        {
            try
            {
                _logger.LogDebug("Загрузка участников проекта {ProjectId}", projectId);
                
                // The Guid is formatted with its default hyphenated form, so the route looks like
                // api/projects/0f8fad5b-d9cb-469f-a165-70867728950e/members.
                var response = await _httpClient.GetAsync($"api/projects/{projectId}/members");
                
                // Any non-2xx status, including 404 for an unknown project, ends here with an
                // empty collection; the response body is not read or logged.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Не удалось загрузить участников проекта {ProjectId}. StatusCode={StatusCode}", projectId, response.StatusCode);
                    return Array.Empty<ProjectMemberModel>();
                }

                // A JSON body of literal null deserializes to a null list, which the next two
                // lines handle; malformed JSON throws and is caught below.
                var members = await response.Content.ReadFromJsonAsync<List<ProjectMemberModel>>(_jsonOptions);
                _logger.LogDebug("Загружено {Count} участников проекта {ProjectId}", members?.Count ?? 0, projectId);
                // The cast to a nullable interface gives both sides of ?? the same type.
                // AsReadOnly wraps the deserialized list rather than copying it. For example, a
                // body of [] gives an empty wrapper, while a body of null gives Array.Empty.
                return (IReadOnlyCollection<ProjectMemberModel>?)members?.AsReadOnly() ?? Array.Empty<ProjectMemberModel>();
            }
            catch (Exception ex)
            {
                // Catching Exception means network failures, timeouts and JSON errors all collapse
                // into the same empty result as a project without members.
                _logger.LogError(ex, "Ошибка при загрузке участников проекта {ProjectId}", projectId);
                return Array.Empty<ProjectMemberModel>();
            }
        }

        /// <summary>
        /// Добавить участника в проект
        /// </summary>
        public async Task<bool> AddMemberAsync(Guid projectId, long userId, string role, int roleId)
        {
            try
            {
                _logger.LogInformation("Добавление участника {UserId} в проект {ProjectId} с ролью {Role} (RoleId={RoleId})", userId, projectId, role, roleId);
                
                // PostAsJsonAsync serializes this anonymous object with web defaults, so the body
                // carries camelCase projectId, userId, role and roleId. The project id travels
                // both in the route and in the body, and both the role name and its numeric id are
                // sent.
                var request = new { ProjectId = projectId, UserId = userId, Role = role, RoleId = roleId };
                var response = await _httpClient.PostAsJsonAsync($"api/projects/{projectId}/members", request);
                
                if (!response.IsSuccessStatusCode)
                {
                    // The server's error body is read only on this path so its text reaches the
                    // warning log; the caller still receives just false.
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Не удалось добавить участника {UserId} в проект {ProjectId}. StatusCode={StatusCode}, Error={Error}", 
                        userId, projectId, response.StatusCode, error);
                    return false;
                }

                _logger.LogInformation("Участник {UserId} успешно добавлен в проект {ProjectId}", userId, projectId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при добавлении участника {UserId} в проект {ProjectId}", userId, projectId);
                return false;
            }
        }

        /// <summary>
        /// Удалить участника из проекта
        /// </summary>
        public async Task<bool> RemoveMemberAsync(Guid projectId, long userId)
        {
            try
            {
                _logger.LogInformation("Удаление участника {UserId} из проекта {ProjectId}", userId, projectId);
                
                var request = new { ProjectId = projectId, UserId = userId };
                // HttpClient.DeleteAsync has no overload that takes a body, so the request message
                // is built by hand to attach the JSON identifying the member. The user id goes
                // only in the body, not in the route.
                var requestMessage = new HttpRequestMessage(HttpMethod.Delete, $"api/projects/{projectId}/members")
                {
                    Content = JsonContent.Create(request)
                };
                
                var response = await _httpClient.SendAsync(requestMessage);
                
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Не удалось удалить участника {UserId} из проекта {ProjectId}. StatusCode={StatusCode}, Error={Error}", 
                        userId, projectId, response.StatusCode, error);
                    return false;
                }

                _logger.LogInformation("Участник {UserId} успешно удален из проекта {ProjectId}", userId, projectId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при удалении участника {UserId} из проекта {ProjectId}", userId, projectId);
                return false;
            }
        }

        /// <summary>
        /// Обновить роль участника
        /// </summary>
        public async Task<bool> UpdateMemberRoleAsync(Guid projectId, long userId, string newRole, int roleId)
        {
            try
            {
                _logger.LogInformation("Обновление роли участника {UserId} в проекте {ProjectId} на {NewRole} (RoleId={RoleId})", userId, projectId, newRole, roleId);
                
                var request = new { ProjectId = projectId, UserId = userId, Role = newRole, RoleId = roleId };
                // PUT to the same route that AddMemberAsync posts to, with the same body shape
                // carrying the new role name and id.
                var response = await _httpClient.PutAsJsonAsync($"api/projects/{projectId}/members", request);
                
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Не удалось обновить роль участника {UserId} в проекте {ProjectId}. StatusCode={StatusCode}, Error={Error}", 
                        userId, projectId, response.StatusCode, error);
                    return false;
                }

                _logger.LogInformation("Роль участника {UserId} в проекте {ProjectId} успешно обновлена на {NewRole}", userId, projectId, newRole);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при обновлении роли участника {UserId} в проекте {ProjectId}", userId, projectId);
                return false;
            }
        }

        /// <summary>
        /// Получить доступные роли для проекта
        /// </summary>
        public async Task<IReadOnlyCollection<RoleModel>> GetAvailableRolesAsync(Guid projectId)
        {
            try
            {
                _logger.LogDebug("Загрузка назначаемых ролей для проекта {ProjectId}", projectId);
                
                // Roles are requested per project, from the roles sub-path of the members route.
                var response = await _httpClient.GetAsync($"api/projects/{projectId}/members/roles");
                
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Не удалось загрузить роли для проекта {ProjectId}. StatusCode={StatusCode}", projectId, response.StatusCode);
                    return Array.Empty<RoleModel>();
                }

                var roles = await response.Content.ReadFromJsonAsync<List<RoleModel>>(_jsonOptions);
                _logger.LogDebug("Загружено {Count} назначаемых ролей для проекта {ProjectId}", roles?.Count ?? 0, projectId);
                // Same null handling as GetMembersAsync: a null body yields Array.Empty, and
                // otherwise the list is wrapped read-only.
                return (IReadOnlyCollection<RoleModel>?)roles?.AsReadOnly() ?? Array.Empty<RoleModel>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при загрузке ролей для проекта {ProjectId}", projectId);
                return Array.Empty<RoleModel>();
            }
        }
    }
}
