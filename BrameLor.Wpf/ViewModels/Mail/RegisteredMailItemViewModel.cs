/*
 * List item for a registered incoming mail. Header fields are fixed in the constructor, and the
 * full message with body and attachments arrives later through FullMail. Setting FullMail raises
 * change notifications for the values derived from it. BodyHtml turns whichever body is present
 * into a complete HTML page with a UTF-8 charset and a white background, or a placeholder page
 * while nothing is loaded.
 */
using System.Collections.Generic;
using System.Net;
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.ViewModels.Mail;

/// <summary>Элемент списка зарегистрированных входящих писем.</summary>
public class RegisteredMailItemViewModel : ViewModelBase
{
    private MailMessage? _fullMail;
    private bool _isLoadingBody;

    public string RegistrationNumber { get; }
    public DateTime RegisteredAt { get; }
    /// <summary>
    /// ToLocalTime treats an Unspecified kind as UTC and leaves a Local one unchanged. The list
    /// shows a two-digit year, and ReceivedAtFullFormatted shows a four-digit one.
    /// </summary>
    public string RegisteredAtFormatted => RegisteredAt.ToLocalTime().ToString("dd.MM.yy HH:mm");
    public string SenderEmail { get; }
    public string Subject { get; }
    public string AssigneeName { get; }
    public string MessageId { get; }
    public DateTime ReceivedAt { get; }
    public string ReceivedAtFullFormatted => ReceivedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>Полные данные письма (с Body и Attachments), загружаются по требованию.</summary>
    public MailMessage? FullMail
    {
        get => _fullMail;
        set
        {
            // Only a real change notifies the derived BodyHtml, Attachments, HasAttachments and
            // FromEmail, so their bindings refresh when the full mail arrives.
            if (SetProperty(ref _fullMail, value))
            {
                OnPropertyChanged(nameof(BodyHtml));
                OnPropertyChanged(nameof(Attachments));
                // HasAttachments reads Attachments, which is an empty array while FullMail or its
                // list is null, so it stays false until attachments are loaded.
                OnPropertyChanged(nameof(HasAttachments));
                OnPropertyChanged(nameof(FromEmail));
            }
        }
    }

    /// <summary>Email отправителя из полного письма (FullMail.From) или исходный SenderEmail.</summary>
    public string FromEmail => FullMail?.From ?? SenderEmail;

    /// <summary>Загружается ли тело письма.</summary>
    public bool IsLoadingBody
    {
        get => _isLoadingBody;
        set => SetProperty(ref _isLoadingBody, value);
    }

    /// <summary>Вложения из полного письма (для PropertyGroupDescription).</summary>
    public IReadOnlyList<MailAttachment> Attachments =>
        FullMail?.Attachments ?? Array.Empty<MailAttachment>();

    /// <summary>Есть ли хоть одно вложение.</summary>
    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>HTML-тело письма для отображения в WebView2.</summary>
    public string BodyHtml
    {
        // The page is rebuilt on every read from whatever FullMail holds at that moment.
        get
        {
            if (FullMail is null)
            {
                // Placeholder page shown while FullMail is still null.
                return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head><body style=\"font-family:Segoe UI,sans-serif;font-size:13px;margin:8px;background-color:#fff;color:#222;\"><p style=\"color:gray;\">Загрузка...</p></body></html>";
            }

            // Any '<' in a non-empty Body makes it count as HTML; otherwise the plain-text path
            // below is used.
            if (!string.IsNullOrEmpty(FullMail.Body) && FullMail.Body.Contains('<'))
            {
                var html = FullMail.Body;
                if (html.Contains("<html", StringComparison.OrdinalIgnoreCase))
                {
                    // For a complete document, a UTF-8 meta tag and a style forcing a white
                    // background are inserted just before </head>.
                    var headClose = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                    if (headClose >= 0)
                        return html.Insert(headClose,
                            "<meta charset=\"utf-8\"/><style>body{background-color:#fff!important;color:#222;}</style>");

                    var htmlOpen = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
                    // With no </head>, a new head is inserted right after the opening html tag, so
                    // <html><body>Hi</body></html> becomes
                    // <html><head>…</head><body>Hi</body></html>.
                    var tagClose = html.IndexOf('>', htmlOpen);
                    if (tagClose >= 0)
                        return html.Insert(tagClose + 1,
                            "<head><meta charset=\"utf-8\"/><style>body{background-color:#fff!important;color:#222;}</style></head>");
                    return html;
                }

                // An HTML fragment without an html tag is wrapped in the same styled page used for
                // the placeholder.
                return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head><body style=\"font-family:Segoe UI,sans-serif;font-size:13px;margin:8px;background-color:#fff;color:#222;\">" + html + "</body></html>";
            }

            // Plain text prefers BodyText over Body and is HTML-encoded, so characters such as &
            // and < show literally inside a pre block that keeps line breaks and wraps long lines.
            var text = WebUtility.HtmlEncode(FullMail.BodyText ?? FullMail.Body ?? string.Empty);
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head><body style=\"font-family:Segoe UI,sans-serif;font-size:13px;margin:8px;background-color:#fff;color:#222;\"><pre style=\"white-space:pre-wrap;word-wrap:break-word;\">" + text + "</pre></body></html>";
        }
    }

    /// <summary>Имена вложений через запятую для tooltip.</summary>
    public string AttachmentNames => FullMail?.Attachments.Count > 0
        ? string.Join(", ", FullMail.Attachments.Select(a => a.FileName))
        : string.Empty;

    public RegisteredMailItemViewModel(string registrationNumber, DateTime registeredAt, string senderEmail, string subject,
        string assigneeName, string messageId, DateTime receivedAt)
    {
        RegistrationNumber = registrationNumber;
        RegisteredAt = registeredAt;
        SenderEmail = senderEmail;
        Subject = subject;
        AssigneeName = assigneeName;
        MessageId = messageId;
        ReceivedAt = receivedAt;
    }
}
