/*
 * Client for the server's project endpoints under api/projects: listing non-archived projects,
 * fetching one project, its summary and a timeline, and creating, updating and deleting projects.
 * Reads deserialize case-insensitively and report failure as null, or as an empty collection for
 * the timeline; writes report failure as false, so callers never see status codes. Each method
 * catches only the exception types it lists, so others, such as an HttpClient timeout outside
 * CreateProjectAsync, reach the caller. CreateProjectAsync also tags its log lines with a short
 * correlation id, times the call, and builds the returned ProjectModel locally from the request
 * plus the id the server sends back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net;
using System.Diagnostics;
using BrameLor.Wpf.Models;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services
{
    public class ProjectService : IProjectService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<ProjectService> _logger;

        public ProjectService(HttpClient httpClient, ILogger<ProjectService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        public async Task<IEnumerable<ProjectModel>> GetProjectsAsync()
        {
            try
            {
                // The query string asks the server only for projects with isArchived=false;
                // archived ones are not fetched by this method.
                var response = await _httpClient.GetAsync("api/projects?isArchived=false");
                
                // A non-success status yields null rather than an empty list, so callers must
                // null-check the result; the status code itself is neither logged nor returned.
                if (!response.IsSuccessStatusCode)
                {
                    // Если API недоступен, возвращаем null вместо выброса исключения
                    return null;
                }

                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true 
                };
                
                // A body of literal null also yields null here, the same result as the failure
                // paths; malformed JSON throws JsonException, which is caught below.
                var projects = JsonSerializer.Deserialize<List<ProjectModel>>(json, options);
                return projects;
            }
            catch (HttpRequestException)
            {
                // Сетевые ошибки или API временно недоступно
                return null;
            }
            catch (JsonException)
            {
                // Ошибки парсинга JSON
                return null;
            }
        }

        public async Task<ProjectModel> GetProjectByIdAsync(Guid projectId)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/projects/{projectId}");
                
                // Any non-success status, including 404 for an unknown id, returns null without
                // reading the body.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true 
                };
                
                return JsonSerializer.Deserialize<ProjectModel>(json, options);
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Создание проекта на сервере с детальным логированием запросов и ответов
        /// </summary>
        public async Task<ProjectModel> CreateProjectAsync(CreateProjectRequest request)
        {
            // The "N" format writes the Guid as 32 hex digits without hyphens, and [..8] keeps the
            // first eight, for example 3f2a9c1e. That is enough to group the log lines of one
            // call, though it is not guaranteed unique.
            var correlationId = Guid.NewGuid().ToString("N")[..8]; // Короткий ID для трассировки
            // Started before the try so that every catch can report elapsed time; it is stopped as
            // soon as the response arrives.
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                _logger.LogInformation("🚀 [Correlation: {CorrelationId}] CreateProjectAsync: Начинаем создание проекта", correlationId);
                // A null request throws here and is handled by the general Exception catch at the
                // end, which returns null.
                _logger.LogInformation("📝 [Correlation: {CorrelationId}] Параметры запроса: Name='{Name}', Description='{Description}', ManagerId={ManagerId}", 
                    correlationId, request.Name, request.Description, request.ManagerId);
                
                // Логируем конфигурацию HTTP клиента
                _logger.LogDebug("🌐 [Correlation: {CorrelationId}] HTTP конфигурация: BaseAddress={BaseAddress}, Timeout={Timeout}ms", 
                    correlationId, _httpClient.BaseAddress, _httpClient.Timeout.TotalMilliseconds);
                
                var authHeader = _httpClient.DefaultRequestHeaders.Authorization;
                _logger.LogDebug("🔑 [Correlation: {CorrelationId}] Авторизация: {AuthPresent}, Scheme={AuthScheme}, TokenLength={TokenLength}", 
                    correlationId,
                    authHeader != null,
                    authHeader?.Scheme,
                    authHeader?.Parameter?.Length ?? 0);

                // Подготавливаем запрос
                var requestJson = System.Text.Json.JsonSerializer.Serialize(request);
                // The logged payload comes from JsonSerializer.Serialize with default options,
                // which keep property names as declared. PostAsJsonAsync below uses web defaults
                // with camelCase names, so the casing in the log can differ from what is actually
                // sent.
                var requestSizeBytes = System.Text.Encoding.UTF8.GetByteCount(requestJson);
                
                _logger.LogDebug("📏 [Correlation: {CorrelationId}] Размер запроса: {RequestSize} bytes, Payload: {RequestPayload}", 
                    correlationId, requestSizeBytes, requestJson);

                _logger.LogDebug("🌐 [Correlation: {CorrelationId}] Отправляем POST запрос на api/projects...", correlationId);
                
                var response = await _httpClient.PostAsJsonAsync("api/projects", request);
                
                stopwatch.Stop();
                var elapsedMs = stopwatch.ElapsedMilliseconds;
                
                // Content-Length is absent for chunked or unknown-length responses, and in that
                // case 0 is logged.
                _logger.LogInformation("📩 [Correlation: {CorrelationId}] Ответ получен за {ElapsedMs}ms: StatusCode={StatusCode} ({ReasonPhrase}), Size={ResponseSize} bytes",
                    correlationId, elapsedMs, (int)response.StatusCode, response.ReasonPhrase, response.Content.Headers.ContentLength ?? 0);

                // Логируем заголовки ответа для диагностики
                if (response.Headers.Any())
                {
                    // Each header becomes Key=value1;value2, and headers are joined by ", ". For
                    // example, header A with values x and y plus header B with value z give
                    // "A=x;y, B=z".
                    var headers = string.Join(", ", response.Headers.Select(h => $"{h.Key}={string.Join(";", h.Value)}"));
                    _logger.LogDebug("📋 [Correlation: {CorrelationId}] Заголовки ответа: {ResponseHeaders}", correlationId, headers);
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    var errorSizeBytes = System.Text.Encoding.UTF8.GetByteCount(errorContent);
                    
                    _logger.LogError("❌ [Correlation: {CorrelationId}] HTTP ошибка! StatusCode={StatusCode} ({ReasonPhrase}), ElapsedMs={ElapsedMs}", 
                        correlationId, (int)response.StatusCode, response.ReasonPhrase, elapsedMs);
                    _logger.LogError("❌ [Correlation: {CorrelationId}] Ошибка сервера (size={ErrorSize} bytes): {ErrorContent}", 
                        correlationId, errorSizeBytes, errorContent);
                    
                    // Детальный анализ ошибки
                    var errorType = response.StatusCode switch
                    {
                        System.Net.HttpStatusCode.BadRequest => "Некорректный запрос - проверьте данные",
                        System.Net.HttpStatusCode.Unauthorized => "Ошибка авторизации - проверьте токен",
                        System.Net.HttpStatusCode.Forbidden => "Недостаточно прав доступа",
                        System.Net.HttpStatusCode.NotFound => "API endpoint не найден",
                        System.Net.HttpStatusCode.InternalServerError => "Внутренняя ошибка сервера",
                        System.Net.HttpStatusCode.BadGateway => "Ошибка прокси/шлюза",
                        System.Net.HttpStatusCode.ServiceUnavailable => "Сервис недоступен",
                        System.Net.HttpStatusCode.GatewayTimeout => "Таймаут шлюза",
                        _ => "Неизвестная HTTP ошибка"
                    };
                    
                    // errorType comes from the switch above, keyed on the status code. A 401 gives
                    // the authorization hint and a 503 the unavailable hint, while any unlisted
                    // status, such as 409, falls to the unknown-error text. The method then
                    // returns null, so the caller learns only that creation failed.
                    _logger.LogError("🔍 [Correlation: {CorrelationId}] Тип ошибки: {ErrorType}", correlationId, errorType);
                    return null;
                }

                _logger.LogInformation("✅ [Correlation: {CorrelationId}] Проект успешно создан на сервере за {ElapsedMs}ms", correlationId, elapsedMs);

                // Парсим ответ
                var responseContent = await response.Content.ReadAsStringAsync();
                // A success body is expected to hold just the new project's id, not a project
                // object.
                var responseSizeBytes = System.Text.Encoding.UTF8.GetByteCount(responseContent);
                
                _logger.LogDebug("📄 [Correlation: {CorrelationId}] Response content (size={ContentSize} bytes): {ResponseContent}", 
                    correlationId, responseSizeBytes, responseContent);

                Guid projectId;
                try
                {
                    // Trim removes surrounding whitespace, then Trim('"') removes the quotes of a
                    // JSON string. For example, a body of "0f8fad5b-d9cb-469f-a165-70867728950e"
                    // followed by a newline becomes the bare Guid. A JSON object body makes
                    // Guid.Parse throw; that is logged with the raw content and turned into null.
                    projectId = Guid.Parse(responseContent.Trim().Trim('"'));
                    _logger.LogInformation("🆔 [Correlation: {CorrelationId}] Получен ID нового проекта: {ProjectId}", correlationId, projectId);
                }
                catch (Exception parseEx)
                {
                    _logger.LogError(parseEx, "❌ [Correlation: {CorrelationId}] Ошибка парсинга Guid: {ParseError}, Content: '{ResponseContent}'", 
                        correlationId, parseEx.Message, responseContent);
                    return null;
                }

                // Создаем модель проекта
                var project = new ProjectModel
                {
                    Id = projectId,
                    Name = request.Name,
                    Description = request.Description,
                    CreatedAt = DateTime.UtcNow,
                    ManagerId = request.ManagerId
                };
                
                // The model above takes Name, Description and ManagerId from the request and
                // CreatedAt from the client clock rather than from the server, with IsArchived
                // left false. Because the stopwatch stopped when the response arrived, TotalTime
                // here equals elapsedMs and leaves out reading and parsing the body.
                _logger.LogInformation("✅ [Correlation: {CorrelationId}] ProjectModel создан успешно: ID={ProjectId}, Name='{ProjectName}', TotalTime={TotalElapsedMs}ms", 
                    correlationId, project.Id, project.Name, stopwatch.ElapsedMilliseconds);
                
                return project;
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // HttpClient reports its own Timeout as a TaskCanceledException whose inner
                // exception is a TimeoutException, and the filter selects only that case. Other
                // cancellations skip this catch and reach the general one at the end.
                stopwatch.Stop();
                _logger.LogError(ex, "⏱️ [Correlation: {CorrelationId}] Timeout после {ElapsedMs}ms: {TimeoutError}", 
                    correlationId, stopwatch.ElapsedMilliseconds, ex.Message);
                return null;
            }
            catch (HttpRequestException ex)
            {
                stopwatch.Stop();
                // The checks below run in order on the case-sensitive message text, and the first
                // match wins. For example, a message mentioning both "SSL" and "connection" logs
                // only the certificate hint, while a message with none of the words adds no hint.
                _logger.LogError(ex, "🌐 [Correlation: {CorrelationId}] HTTP запрос не удался за {ElapsedMs}ms: {HttpError}", 
                    correlationId, stopwatch.ElapsedMilliseconds, ex.Message);
                
                // Детальная диагностика сетевых ошибок
                if (ex.Message.Contains("SSL") || ex.Message.Contains("certificate"))
                {
                    _logger.LogError("🔒 [Correlation: {CorrelationId}] Возможная проблема с SSL сертификатом", correlationId);
                }
                else if (ex.Message.Contains("DNS") || ex.Message.Contains("host"))
                {
                    _logger.LogError("🌍 [Correlation: {CorrelationId}] Возможная проблема с DNS или недоступностью хоста", correlationId);
                }
                else if (ex.Message.Contains("connection"))
                {
                    _logger.LogError("🔌 [Correlation: {CorrelationId}] Проблемы с сетевым соединением", correlationId);
                }
                
                return null;
            }
            catch (JsonException ex)
            {
                stopwatch.Stop();
                _logger.LogError(ex, "📄 [Correlation: {CorrelationId}] JSON ошибка за {ElapsedMs}ms: {JsonError}", 
                    correlationId, stopwatch.ElapsedMilliseconds, ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                // Anything not matched above, such as a null request or a cancellation without an
                // inner TimeoutException, is logged with its type name and becomes null.
                stopwatch.Stop();
                _logger.LogError(ex, "💥 [Correlation: {CorrelationId}] Неожиданная ошибка за {ElapsedMs}ms: {ExceptionType}: {ErrorMessage}", 
                    correlationId, stopwatch.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
                return null;
            }
        }

        public async Task<bool> DeleteProjectAsync(Guid projectId)
        {
            try
            {
                // Any 2xx status counts as deleted. Only HttpRequestException is turned into
                // false, so a timeout's TaskCanceledException reaches the caller.
                var response = await _httpClient.DeleteAsync($"api/projects/{projectId}");
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        public async Task<bool> UpdateProjectAsync(Guid projectId, UpdateProjectRequest request)
        {
            try
            {
                // The body carries only the id plus Name and Description from the request; the id
                // also appears in the route.
                var updateData = new { ProjectId = projectId, Name = request.Name, Description = request.Description };
                var response = await _httpClient.PutAsJsonAsync($"api/projects/{projectId}", updateData);
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        public async Task<ProjectSummaryModel?> GetProjectSummaryAsync(Guid projectId)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/projects/{projectId}/summary");
                
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Reading into a nullable type lets a literal null body return null, the same as
                // the failure paths above.
                return await response.Content.ReadFromJsonAsync<ProjectSummaryModel?>(options);
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public async Task<IReadOnlyCollection<ProjectTimelineItemModel>> GetProjectsTimelineAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("api/projects/timeline");

                if (!response.IsSuccessStatusCode)
                {
                    return Array.Empty<ProjectTimelineItemModel>();
                }

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Unlike the other reads, only HttpRequestException is caught here, so malformed
                // JSON throws to the caller.
                var items = await response.Content.ReadFromJsonAsync<List<ProjectTimelineItemModel>>(options);
                // The deserialized list is returned as it is, without an AsReadOnly wrapper, and a
                // null body becomes an empty array.
                return (IReadOnlyCollection<ProjectTimelineItemModel>?)items ?? Array.Empty<ProjectTimelineItemModel>();
            }
            catch (HttpRequestException)
            {
                return Array.Empty<ProjectTimelineItemModel>();
            }
        }
    }
}
