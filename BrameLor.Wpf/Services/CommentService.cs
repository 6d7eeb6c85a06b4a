/*
 * Wraps a REST API for task comments and their reactions behind async methods. Each method builds
 * a route under api/tasks/{taskId}/comments, sends JSON through the injected HttpClient and maps
 * responses into client models that hold observable collections. The two read methods swallow
 * failures: a non-success status, a null body or an exception is logged and becomes an empty list
 * or null. The write methods call EnsureSuccessStatusCode, log any exception and rethrow it, so
 * callers must handle errors. One JsonSerializerOptions instance is used both to write request
 * bodies and to read responses.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Wpf.Models;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Сервис для работы с комментариями к задачам
/// </summary>
public class CommentService : ICommentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<CommentService> _logger;
    /// <summary>
    /// Camel-case naming turns outgoing names like ParentCommentId into parentCommentId.
    /// Case-insensitive matching lets responses bind whether the server sends camel or Pascal case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    public CommentService(HttpClient httpClient, ILogger<CommentService> logger)
    {
        // Every request path is relative, so it resolves only against the client's BaseAddress;
        // without one, each call throws.
        _httpClient = httpClient;
        _logger = logger;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    #region Comments

    /// <summary>
    /// limit and offset page through the list; for example, limit 50 and offset 100 request
    /// comments 101 to 150. Interpolating the bool writes "True" or "False" into the query string.
    /// </summary>
    public async Task<List<CommentItem>> GetTaskCommentsAsync(Guid taskId, int limit = 50, int offset = 0, bool includeReplies = true)
    {
        try
        {
            _logger.LogInformation("📋 Получение комментариев для задачи {TaskId}", taskId);

            var url = $"api/tasks/{taskId}/comments?limit={limit}&offset={offset}&includeReplies={includeReplies}";
            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("⚠️ Ошибка получения комментариев: {StatusCode}", response.StatusCode);
                // An empty result here looks the same to the caller as a task that has no
                // comments.
                return new List<CommentItem>();
            }

            // A body consisting of the JSON literal null yields null. A body that is not valid
            // JSON throws and ends in the catch below.
            var commentDtos = await response.Content.ReadFromJsonAsync<List<CommentDto>>(_jsonOptions);

            if (commentDtos == null)
            {
                _logger.LogWarning("⚠️ API вернул null для комментариев задачи {TaskId}", taskId);
                return new List<CommentItem>();
            }

            // Each top-level item is mapped together with its whole reply tree.
            var comments = commentDtos.Select(MapToCommentItem).ToList();
            _logger.LogInformation("✅ Получено {Count} комментариев для задачи {TaskId}", comments.Count, taskId);
            return comments;
        }
        catch (Exception ex)
        {
            // Network errors and deserialization errors are all reduced to an empty list, so none
            // reach the caller.
            _logger.LogError(ex, "❌ Ошибка при получении комментариев задачи {TaskId}", taskId);
            return new List<CommentItem>();
        }
    }

    /// <summary>
    /// A null result covers a 404, any other non-success status, a null body and any exception
    /// alike.
    /// </summary>
    public async Task<CommentItem?> GetCommentByIdAsync(Guid taskId, Guid commentId)
    {
        try
        {
            _logger.LogInformation("🔍 Получение комментария {CommentId} для задачи {TaskId}", commentId, taskId);

            var url = $"api/tasks/{taskId}/comments/{commentId}";
            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("⚠️ Комментарий не найден: {StatusCode}", response.StatusCode);
                return null;
            }

            var commentDto = await response.Content.ReadFromJsonAsync<CommentDto>(_jsonOptions);

            if (commentDto == null)
            {
                _logger.LogWarning("⚠️ API вернул null для комментария {CommentId}", commentId);
                return null;
            }

            var comment = MapToCommentItem(commentDto);
            _logger.LogInformation("✅ Комментарий {CommentId} получен", commentId);
            return comment;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при получении комментария {CommentId}", commentId);
            return null;
        }
    }

    /// <summary>
    /// A null parentCommentId creates a top-level comment; a value makes the comment a reply. The
    /// returned item is built from the server's response, so it carries the server-assigned Id.
    /// </summary>
    public async Task<CommentItem> CreateCommentAsync(Guid taskId, string content, Guid? parentCommentId = null)
    {
        try
        {
            _logger.LogInformation("➕ Создание комментария для задачи {TaskId}", taskId);

            var createDto = new CreateCommentDto
            {
                TaskId = taskId,
                Content = content,
                ParentCommentId = parentCommentId
            };

            var url = $"api/tasks/{taskId}/comments";
            // Default options still write null values, so a top-level comment goes out as
            // {"taskId":"…","content":"…","parentCommentId":null}.
            var jsonContent = new StringContent(JsonSerializer.Serialize(createDto, _jsonOptions), System.Text.Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, jsonContent);

            // A non-success status throws HttpRequestException here, which the catch logs and
            // rethrows.
            response.EnsureSuccessStatusCode();

            var commentDto = await response.Content.ReadFromJsonAsync<CommentDto>(_jsonOptions);

            if (commentDto == null)
            {
                // A success status with a null body is treated as a failure, and it is logged by
                // the same catch.
                throw new InvalidOperationException("API вернул null после создания комментария");
            }

            var comment = MapToCommentItem(commentDto);
            _logger.LogInformation("✅ Комментарий {CommentId} создан", comment.Id);
            return comment;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при создании комментария для задачи {TaskId}", taskId);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// The comment id travels both in the route and in the body. The response body is never read,
    /// so the caller must refetch to see the server's updated fields.
    /// </summary>
    public async Task UpdateCommentAsync(Guid taskId, Guid commentId, string content)
    {
        try
        {
            _logger.LogInformation("✏️ Обновление комментария {CommentId}", commentId);

            var updateDto = new UpdateCommentDto
            {
                CommentId = commentId,
                Content = content
            };

            var url = $"api/tasks/{taskId}/comments/{commentId}";
            var jsonContent = new StringContent(JsonSerializer.Serialize(updateDto, _jsonOptions), System.Text.Encoding.UTF8, "application/json");
            var response = await _httpClient.PutAsync(url, jsonContent);

            response.EnsureSuccessStatusCode();

            _logger.LogInformation("✅ Комментарий {CommentId} обновлен", commentId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при обновлении комментария {CommentId}", commentId);
            throw;
        }
    }

    /// <summary>
    /// This request sends no body. Any non-success status, including 404, surfaces to the caller as
    /// an exception.
    /// </summary>
    public async Task DeleteCommentAsync(Guid taskId, Guid commentId)
    {
        try
        {
            _logger.LogInformation("🗑️ Удаление комментария {CommentId}", commentId);

            var url = $"api/tasks/{taskId}/comments/{commentId}";
            var response = await _httpClient.DeleteAsync(url);

            response.EnsureSuccessStatusCode();

            _logger.LogInformation("✅ Комментарий {CommentId} удален", commentId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при удалении комментария {CommentId}", commentId);
            throw;
        }
    }

    #endregion

    #region Reactions

    /// <summary>
    /// The reaction type is sent in the JSON body as {"reactionType":"…"}.
    /// </summary>
    public async Task AddReactionAsync(Guid taskId, Guid commentId, string reactionType)
    {
        try
        {
            _logger.LogInformation("👍 Добавление реакции {ReactionType} к комментарию {CommentId}", reactionType, commentId);

            var addReactionDto = new AddReactionDto
            {
                ReactionType = reactionType
            };

            var url = $"api/tasks/{taskId}/comments/{commentId}/reactions";
            var jsonContent = new StringContent(JsonSerializer.Serialize(addReactionDto, _jsonOptions), System.Text.Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, jsonContent);

            response.EnsureSuccessStatusCode();

            _logger.LogInformation("✅ Реакция {ReactionType} добавлена к комментарию {CommentId}", reactionType, commentId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при добавлении реакции к комментарию {CommentId}", commentId);
            throw;
        }
    }

    public async Task RemoveReactionAsync(Guid taskId, Guid commentId, string reactionType)
    {
        try
        {
            _logger.LogInformation("🗑️ Удаление реакции {ReactionType} с комментария {CommentId}", reactionType, commentId);

            // Here the reaction type is a path segment rather than body content, and it is
            // inserted as given.
            var url = $"api/tasks/{taskId}/comments/{commentId}/reactions/{reactionType}";
            var response = await _httpClient.DeleteAsync(url);

            response.EnsureSuccessStatusCode();

            _logger.LogInformation("✅ Реакция {ReactionType} удалена с комментария {CommentId}", reactionType, commentId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при удалении реакции с комментария {CommentId}", commentId);
            throw;
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// The method recurses through Replies, so its depth follows the nesting of the reply tree.
    /// Each level gets fresh ObservableCollections that a bound view can observe.
    /// </summary>
    private CommentItem MapToCommentItem(CommentDto dto)
    {
        var reactions = new System.Collections.ObjectModel.ObservableCollection<ReactionItem>(
            dto.Reactions.Select(r => new ReactionItem
            {
                Id = r.Id,
                CommentId = r.CommentId,
                UserId = r.UserId,
                UserName = r.UserName,
                ReactionType = r.ReactionType,
                CreatedAt = r.CreatedAt
            }));

        // Replies pass back through this same method, so a reply's own reactions and replies are
        // mapped the same way.
        var replies = new System.Collections.ObjectModel.ObservableCollection<CommentItem>(
            dto.Replies.Select(MapToCommentItem));

        return new CommentItem
        {
            Id = dto.Id,
            TaskId = dto.TaskId,
            AuthorId = dto.AuthorId,
            AuthorName = dto.AuthorName,
            Content = dto.Content,
            ParentCommentId = dto.ParentCommentId,
            CreatedAt = dto.CreatedAt,
            UpdatedAt = dto.UpdatedAt,
            IsEdited = dto.IsEdited,
            Reactions = reactions,
            Replies = replies
        };
    }

    #endregion
}

#region DTOs

/// <summary>
/// This positional record is filled through its constructor when responses are read. AuthorId is a
/// long, while the comment and task ids are Guids.
/// </summary>
internal record CommentDto(
    Guid Id,
    Guid TaskId,
    long AuthorId,
    string AuthorName,
    string Content,
    Guid? ParentCommentId,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    bool IsEdited,
    List<CommentReactionDto> Reactions,
    List<CommentDto> Replies);

/// <summary>
/// Each reaction records the user and the type string. RemoveReactionAsync later uses that string
/// as a URL segment.
/// </summary>
internal record CommentReactionDto(
    Guid Id,
    Guid CommentId,
    long UserId,
    string UserName,
    string ReactionType,
    DateTime CreatedAt);

/// <summary>
/// The body for creating a comment. Content defaults to an empty string, so an unset value
/// serializes as "" rather than null.
/// </summary>
internal class CreateCommentDto
{
    public Guid TaskId { get; set; }
    public string Content { get; set; } = string.Empty;
    public Guid? ParentCommentId { get; set; }
}

/// <summary>
/// The body for an update, carrying the id and the new text.
/// </summary>
internal class UpdateCommentDto
{
    public Guid CommentId { get; set; }
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// The body for adding a reaction, with only the type string.
/// </summary>
internal class AddReactionDto
{
    public string ReactionType { get; set; } = string.Empty;
}

#endregion
