using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using BrameLor.Wpf.Models;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.Mail;

/// <summary>
/// Полный pipeline регистрации почты
/// </summary>
public class MailRegistrationService : IMailRegistrationService
{
    private readonly HttpClient _httpClient;
    private readonly IImapMailService _imapService;
    private readonly ISmtpMailService _smtpService;
    private readonly ILogger<MailRegistrationService> _logger;

    public MailRegistrationService(
        HttpClient httpClient,
        IImapMailService imapService,
        ISmtpMailService smtpService,
        ILogger<MailRegistrationService> logger)
    {
        _httpClient = httpClient;
        _imapService = imapService;
        _smtpService = smtpService;
        _logger = logger;
    }

    public async Task<string> RegisterMailAsync(MailMessage mail, long? assigneeId, string? assigneeEmail)
    {
        _logger.LogInformation(
            "Начало регистрации письма: MessageId={MessageId}, AssigneeId={AssigneeId}",
            mail.MessageId, assigneeId);

        // 1. Регистрация через API
        var request = new
        {
            mail.From,
            mail.Subject,
            mail.BodyPreview,
            mail.MessageId,
            mail.ReceivedAt,
            assigneeId
        };

        var response = await _httpClient.PostAsJsonAsync("api/incoming-documents/register", request);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<RegisterResponse>();
        var regNumber = result?.RegistrationNumber
            ?? throw new InvalidOperationException("Не удалось получить рег. номер от сервера");

        _logger.LogInformation("Документ зарегистрирован: {RegNumber}", regNumber);

        // 2. Пересылка исполнителю (опционально — если назначен).
        // Приоритет — RFC822-оригинал (полный текст + HTML + вложения), fallback — plain text.
        // Если сохранение в Sent не удалось, всё равно продолжаем: отправка прошла успешно.
        if (assigneeId.HasValue && !string.IsNullOrEmpty(assigneeEmail))
        {
            try
            {
                byte[]? rawMessage = null;
                if (mail.ImapUid.HasValue)
                {
                    try
                    {
                        rawMessage = await _imapService.GetRawMessageAsync(mail.ImapUid.Value);
                    }
                    catch (Exception ex)
                    {
                        // Не падаем — пересылаем без вложения, как fallback.
                        _logger.LogWarning(ex, "Не удалось скачать оригинал письма для .eml, пересылаем без вложения");
                    }
                }

                var forwardedBytes = await _smtpService.ForwardToAssigneeAsync(
                    assigneeEmail,
                    mail.Subject,
                    mail.BodyText,
                    mail.From,
                    regNumber,
                    originalMessageBytes: rawMessage);

                await SaveToSentSafeAsync(forwardedBytes, "пересланное письмо исполнителю");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Не удалось переслать письмо исполнителю {Email}, продолжаем регистрацию",
                    assigneeEmail);
            }
        }

        // 3. Ответ отправителю с рег. номером. Аналогично — сбой SMTP/Sent не откатывает регистрацию.
        try
        {
            var replyBytes = await _smtpService.SendRegistrationReplyAsync(
                toEmail: mail.From,
                originalSubject: mail.Subject,
                originalMessageId: mail.MessageId,
                registrationNumber: regNumber,
                registrationDate: result!.RegisteredAt);

            await SaveToSentSafeAsync(replyBytes, "ответ отправителю");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Не удалось отправить ответ отправителю {Email}, продолжаем",
                mail.From);
        }

        // 4. Перемещение в Обработанные
        await _imapService.MarkAsProcessedAsync(mail.MessageId, "Registered", mail.ImapUid);

        return regNumber;
    }

    public async Task IgnoreMailAsync(MailMessage mail)
    {
        _logger.LogInformation("Игнорирование письма: MessageId={MessageId}", mail.MessageId);
        await _imapService.MarkAsProcessedAsync(mail.MessageId, "Ignored", mail.ImapUid);
    }

    public async Task MarkAsSpamAsync(MailMessage mail)
    {
        _logger.LogInformation("Пометка письма как спам: MessageId={MessageId}", mail.MessageId);
        await _imapService.MoveToSpamAsync(mail.MessageId, mail.ImapUid);
    }

    /// <summary>
    /// Сохраняет письмо в IMAP-папку "Отправленные" с безопасной обработкой ошибок —
    /// основной факт (SMTP send) уже прошёл, поэтому сбой Append не должен откатывать регистрацию.
    /// </summary>
    private async Task SaveToSentSafeAsync(byte[] messageBytes, string description)
    {
        try
        {
            await _imapService.AppendToSentAsync(messageBytes);
            _logger.LogDebug("Письмо ({Description}) сохранено в IMAP Sent", description);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Не удалось сохранить {Description} в IMAP Sent", description);
        }
    }

    /// <summary>
    /// Ответ API при регистрации входящего
    /// </summary>
    private record RegisterResponse
    {
        public long Id { get; init; }
        public string RegistrationNumber { get; init; } = string.Empty;
        public Guid? TaskId { get; init; }
        public DateTime RegisteredAt { get; init; }
    }
}
