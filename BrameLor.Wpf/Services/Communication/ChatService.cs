/*
 * Wraps the chat REST endpoints under the configured base URL plus /api/v1/chats. It lists chats,
 * finds a chat by related entity, pages messages, creates group chats, and adds or removes
 * members. Each public method calls AddAuthorizationHeader before sending, then builds a URL,
 * sends the request and reads JSON with the case-insensitive JsonReadOptions. Every public method
 * logs a failure and rethrows the same exception, so callers still see the HTTP or JSON error. The
 * DTO classes below are the shapes those responses are read into, plus notification, subscription
 * and attachment shapes.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrameLor.Wpf.Services.Communication;

public class ChatService : IChatService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ChatService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ITokenService _tokenService;
    /// <summary>
    /// Evaluated on every access rather than cached. If the BaseUrl key is missing, string
    /// concatenation treats the null as empty and the result is just /api/v1/chats.
    /// </summary>
    private string ApiBaseUrl => _configuration["ApiSettings:BaseUrl"] + "/api/v1/chats";

    public ChatService(
        HttpClient httpClient,
        ILogger<ChatService> logger,
        IConfiguration configuration,
        ITokenService tokenService)
    {
        _httpClient = httpClient;
        _logger = logger;
        _configuration = configuration;
        _tokenService = tokenService;
    }

    /// <summary>
    /// Both filters are optional, and only those given become query parameters; with neither, the
    /// bare collection URL is requested. A JSON null body becomes an empty list, so callers never
    /// receive null.
    /// </summary>
    public async Task<List<ChatDto>> GetUserChatsAsync(string? chatType = null, Guid? relatedEntityId = null)
    {
        try
        {
            _logger.LogDebug("📡 Запрос списка чатов: ChatType={ChatType}, EntityId={EntityId}", chatType, relatedEntityId);

            AddAuthorizationHeader();
            var requestUrl = ApiBaseUrl;

            var queryParams = new List<string>();
            if (!string.IsNullOrEmpty(chatType))
                queryParams.Add($"chatType={Uri.EscapeDataString(chatType)}");
            if (relatedEntityId.HasValue)
                queryParams.Add($"relatedEntityId={relatedEntityId.Value}");

            if (queryParams.Any())
                requestUrl += "?" + string.Join("&", queryParams);

            var response = await _httpClient.GetAsync(requestUrl);
            // Throws HttpRequestException for any non-2xx status, which the catch below logs and
            // rethrows.
            response.EnsureSuccessStatusCode();

            var chats = await response.Content.ReadFromJsonAsync<List<ChatDto>>(JsonReadOptions);
            
            _logger.LogInformation("✅ Получено {Count} чатов", chats?.Count ?? 0);
            
            return chats ?? new List<ChatDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при получении списка чатов");
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// A missing chat is an expected outcome here: 404 returns null, while any other failure status
    /// throws.
    /// </summary>
    public async Task<ChatDto?> GetChatByEntityAsync(string entityType, Guid entityId)
    {
        try
        {
            _logger.LogDebug("📡 Запрос чата по сущности: Type={Type}, Id={Id}", entityType, entityId);

            AddAuthorizationHeader();
            // The entity type is escaped so it stays a single path segment.
            var requestUrl = $"{ApiBaseUrl}/by-entity/{Uri.EscapeDataString(entityType)}/{entityId}";

            var response = await _httpClient.GetAsync(requestUrl);

            // Checked before EnsureSuccessStatusCode, which would otherwise turn the 404 into an
            // exception.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogInformation("ℹ️ Чат для {Type} {Id} не найден", entityType, entityId);
                return null;
            }

            response.EnsureSuccessStatusCode();

            var chat = await response.Content.ReadFromJsonAsync<ChatDto>(JsonReadOptions);
            
            _logger.LogInformation("✅ Получен чат {ChatId} для {Type} {Id}", chat?.Id, entityType, entityId);
            
            // Can still be null if the server body is the JSON literal null.
            return chat;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при получении чата по сущности {Type} {Id}", entityType, entityId);
            throw;
        }
    }

    /// <summary>
    /// Paging values are passed straight to the server. Limit and offset are sent as given with no
    /// range checks, and beforeDate adds a cutoff only when set.
    /// </summary>
    public async Task<List<MessageDto>> GetChatMessagesAsync(Guid chatId, int limit = 50, int offset = 0, DateTime? beforeDate = null)
    {
        try
        {
            _logger.LogDebug("📡 Запрос сообщений чата {ChatId}: Limit={Limit}, Offset={Offset}, Before={Before}", 
                chatId, limit, offset, beforeDate);

            AddAuthorizationHeader();
            var requestUrl = $"{ApiBaseUrl}/{chatId}/messages?limit={limit}&offset={offset}";
            
            if (beforeDate.HasValue)
                requestUrl += $"&beforeDate={Uri.EscapeDataString(beforeDate.Value.ToString("o"))}";

            var response = await _httpClient.GetAsync(requestUrl);
            response.EnsureSuccessStatusCode();

            var messages = await response.Content.ReadFromJsonAsync<List<MessageDto>>(JsonReadOptions);
            
            _logger.LogInformation("✅ Получено {Count} сообщений для чата {ChatId}", 
                messages?.Count ?? 0, chatId);
            
            return messages ?? new List<MessageDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при получении сообщений чата {ChatId}", chatId);
            throw;
        }
    }

    /// <summary>
    /// Returns the chat as the server reports it. A null response body becomes an
    /// InvalidOperationException, which is logged and rethrown like any other error.
    /// </summary>
    public async Task<ChatDto> CreateGroupChatAsync(
        string name, 
        List<long> memberUserIds, 
        string? relatedEntityType = null, 
        Guid? relatedEntityId = null)
    {
        try
        {
            // memberUserIds is dereferenced here, so a null list fails inside the try and is
            // logged.
            _logger.LogInformation("📡 Создание группового чата: Name={Name}, Members={Count}", name, memberUserIds.Count);

            AddAuthorizationHeader();
            
            // PostAsJsonAsync serializes this anonymous object with web defaults; optional fields
            // left null are still written as JSON null.
            var request = new
            {
                name,
                memberUserIds,
                relatedEntityType,
                relatedEntityId
            };

            var response = await _httpClient.PostAsJsonAsync(ApiBaseUrl, request);
            response.EnsureSuccessStatusCode();

            var chat = await response.Content.ReadFromJsonAsync<ChatDto>(JsonReadOptions);
            
            _logger.LogInformation("✅ Создан групповой чат {ChatId}: {Name}", chat?.Id, name);
            
            return chat ?? throw new InvalidOperationException("Не удалось создать чат");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при создании группового чата: {Name}", name);
            throw;
        }
    }

    public async Task AddChatMemberAsync(Guid chatId, long userId)
    {
        try
        {
            _logger.LogDebug("📡 Добавление участника {UserId} в чат {ChatId}", userId, chatId);

            AddAuthorizationHeader();
            // The body is a single-property object of the form {"userId": n}.
            var request = new { userId };

            var response = await _httpClient.PostAsJsonAsync($"{ApiBaseUrl}/{chatId}/members", request);
            response.EnsureSuccessStatusCode();
            
            _logger.LogInformation("✅ Участник {UserId} добавлен в чат {ChatId}", userId, chatId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при добавлении участника {UserId} в чат {ChatId}", userId, chatId);
            throw;
        }
    }

    public async Task RemoveChatMemberAsync(Guid chatId, long userId)
    {
        try
        {
            _logger.LogDebug("📡 Удаление участника {UserId} из чата {ChatId}", userId, chatId);

            AddAuthorizationHeader();
            // The user id travels in the path, and the request has no body.
            var response = await _httpClient.DeleteAsync($"{ApiBaseUrl}/{chatId}/members/{userId}");
            response.EnsureSuccessStatusCode();
            
            _logger.LogInformation("✅ Участник {UserId} удален из чата {ChatId}", userId, chatId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при удалении участника {UserId} из чата {ChatId}", userId, chatId);
            throw;
        }
    }

    /// <summary>
    /// Sets the header on the client's DefaultRequestHeaders, so it applies to every later request
    /// through this HttpClient instance, not only the current one. When the token service returns
    /// null or empty, nothing changes and any header set by an earlier call stays.
    /// </summary>
    private void AddAuthorizationHeader()
    {
        var accessToken = _tokenService.GetAccessToken();
        if (!string.IsNullOrEmpty(accessToken))
        {
            _httpClient.DefaultRequestHeaders.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>
    /// Shared by all reads in this class. Case-insensitive matching lets camelCase JSON such as
    /// unreadCount fill UnreadCount, and passing explicit options means these settings replace the
    /// reader's web defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}

/// <summary>
/// DTO для чата
/// </summary>
public class ChatDto
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Name { get; set; }
    public Guid? RelatedEntityId { get; set; }
    public DateTime CreatedAt { get; set; }
    public int UnreadCount { get; set; }
    /// <summary>
    /// Initialized so a response without this field yields an empty list instead of null.
    /// </summary>
    public List<MessageDto> LatestMessages { get; set; } = new();
}

public class ChatMessageAttachmentItem
{
    public Guid FileId { get; set; }
    public string FileName { get; set; } = string.Empty;
    /// <summary>Виртуальный путь на сервере (локальный диск/SMB); при отправке только <see cref="FileId"/>.</summary>
    public string? VirtualPath { get; set; }
}

/// <summary>
/// Outgoing attachment reference: only the file id and an optional display name, without the
/// VirtualPath that ChatMessageAttachmentItem carries.
/// </summary>
public class ChatAttachmentSubmitItem
{
    public Guid FileId { get; set; }
    public string? DisplayName { get; set; }
}

/// <summary>
/// DTO для сообщения
/// </summary>
public class MessageDto
{
    public Guid Id { get; set; }
    public Guid ChatId { get; set; }
    public long UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Pins the JSON name to content; the case-insensitive read options still match other casings
    /// of it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;
    public Guid? ParentMessageId { get; set; }
    public List<ChatMessageAttachmentItem> Attachments { get; set; } = new();
    public List<long> MentionedUserIds { get; set; } = new();
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
}

/// <summary>
/// DTO для уведомления
/// </summary>
public class NotificationDto
{
    public Guid Id { get; set; }
    public long UserId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public bool IsRead { get; set; }
    /// <summary>
    /// Defaults to true, so a notification read from JSON that lacks this field counts as
    /// persisted.
    /// </summary>
    public bool IsPersisted { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? ReadAt { get; set; }
}

/// <summary>
/// DTO для подписок пользователя
/// </summary>
public class UserSubscriptionDto
{
    public long UserId { get; set; }
    public string NotificationType { get; set; } = string.Empty;
    /// <summary>
    /// The three channel flags are independent booleans, so any combination can be on at once.
    /// </summary>
    public bool InApp { get; set; }
    public bool Email { get; set; }
    public bool Telegram { get; set; }
}
