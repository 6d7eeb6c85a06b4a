using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace BrameLor.Wpf.Services.Mail;

/// <summary>
/// SMTP-сервис отправки писем
/// </summary>
public class SmtpMailService : ISmtpMailService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<SmtpMailService> _logger;

    private string Host => _configuration["MailRegistration:Smtp:Host"] ?? "localhost";
    private int Port => _configuration.GetValue("MailRegistration:Smtp:Port", 465);
    private bool UseSsl => _configuration.GetValue("MailRegistration:Smtp:UseSsl", true);
    private string Username => _configuration["MailRegistration:Smtp:Username"] ?? string.Empty;
    private string OrganizationName => _configuration["MailRegistration:OrganizationName"] ?? "Лесной Ключ";
    private string SystemName => _configuration["MailRegistration:SystemName"] ?? "АСУП Лесной Ключ";

    public SmtpMailService(IConfiguration configuration, ILogger<SmtpMailService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    private string GetPassword()
    {
        var storage = new DpapiSecureStorageService();
        return storage.Retrieve("mail_smtp_password") ?? string.Empty;
    }

    public async Task<byte[]> SendRegistrationReplyAsync(
        string toEmail,
        string originalSubject,
        string originalMessageId,
        string registrationNumber,
        DateTime registrationDate)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(OrganizationName, Username));
        message.To.Add(MailboxAddress.Parse(toEmail));
        message.Subject = $"Re: {originalSubject ?? "(без темы)"}";
        message.InReplyTo = originalMessageId;

        var regDateString = registrationDate.ToLocalTime().ToString("dd.MM.yyyy");
        message.Body = new TextPart("plain")
        {
            Text = $"Ваше письмо зарегистрировано за номером {registrationNumber} от {regDateString}.\n\n" +
                   $"С уважением,\n \"{OrganizationName}\""
        };

        var bytes = await SendAndSerializeAsync(message);
        _logger.LogInformation("Отправлен ответ отправителю {To} с рег. номером {RegNumber}",
            toEmail, registrationNumber);
        return bytes;
    }

    public async Task<byte[]> ForwardToAssigneeAsync(
        string toEmail,
        string originalSubject,
        string originalBody,
        string originalFrom,
        string registrationNumber,
        byte[]? originalMessageBytes = null)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(SystemName, Username));
        message.To.Add(MailboxAddress.Parse(toEmail));
        message.Subject = $"Fwd: [{registrationNumber}] {originalSubject ?? "(без темы)"}";

        var textPart = new TextPart("plain")
        {
            Text =
                $"Вам назначено входящее письмо {registrationNumber}.\n\n" +
                "---------- Пересылаемое сообщение ----------\n" +
                $"От: {originalFrom}\n" +
                $"Тема: {originalSubject}\n\n" +
                (originalBody ?? "(пустое тело)")
        };

        if (originalMessageBytes is { Length: > 0 })
        {
            // multipart/mixed: текстовый комментарий + оригинал как message/rfc822 attachment —
            // получатель видит всё (HTML, вложения, точные заголовки) как в обычном forwarded-письме.
            var multipart = new Multipart("mixed");
            multipart.Add(textPart);

            var eml = new MimePart("message", "rfc822")
            {
                Content = new MimeContent(new MemoryStream(originalMessageBytes), ContentEncoding.Default),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = "original.eml"
            };
            multipart.Add(eml);

            message.Body = multipart;
        }
        else
        {
            message.Body = textPart;
        }

        var bytes = await SendAndSerializeAsync(message);
        _logger.LogInformation("Письмо {RegNumber} переслано исполнителю {To} (eml={HasEml})",
            registrationNumber, toEmail, originalMessageBytes is not null);
        return bytes;
    }

    /// <summary>Только для dev/self-signed SMTP: если <c>true</c>,
    /// ошибки SSL-сертификата (RemoteCertificateNameMismatch и т.п.) принимаются без проверки.
    /// По умолчанию <c>false</c> — в проде нельзя ослаблять защиту от MitM.</summary>
    private bool AllowSslHostnameMismatch =>
        _configuration.GetValue("MailRegistration:Smtp:AllowSslHostnameMismatch", false);

    private async Task<byte[]> SendAndSerializeAsync(MimeMessage message)
    {
        using var client = new SmtpClient();
        if (AllowSslHostnameMismatch)
        {
            client.ServerCertificateValidationCallback = (_, _, _, sslPolicyErrors) =>
            {
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                    return true;
                _logger.LogDebug("SMTP: Принимаем SSL-сертификат с ошибками {Errors} (AllowSslHostnameMismatch=true)", sslPolicyErrors);
                return true;
            };
        }
        await client.ConnectAsync(Host, Port, UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls);
        await client.AuthenticateAsync(Username, GetPassword());
        await client.SendAsync(message);
        await client.DisconnectAsync(true);

        // Сериализуем после Send — готовый байт-массив для сохранения в IMAP-папку "Отправленные"
        using var ms = new MemoryStream();
        await message.WriteToAsync(ms);
        return ms.ToArray();
    }
}
