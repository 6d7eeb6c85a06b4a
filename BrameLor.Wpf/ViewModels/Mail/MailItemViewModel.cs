using System;
using System.Collections.Generic;
using System.Net;
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.ViewModels.Mail;

/// <summary>
/// ViewModel письма во входящих: показ, ручная разметка и результат обработки.
/// </summary>
public class MailItemViewModel : ViewModelBase
{
    private AssigneeOption? _selectedAssignee;
    private bool _isProcessing;
    private bool _isProcessed;
    private string? _resultMessage;

    /// <summary>Доменная модель письма.</summary>
    public MailMessage Mail { get; }

    /// <summary>Тема письма.</summary>
    public string Subject => Mail.Subject;

    /// <summary>Подпись отправителя: имя, если есть, иначе адрес.</summary>
    public string From => Mail.FromName ?? Mail.From;

    /// <summary>Адрес отправителя (без имени) — для авто-поиска исполнителя.</summary>
    public string FromEmail => Mail.From;

    /// <summary>Дата получения — для сортировки/надёжного доступа.</summary>
    public DateTime ReceivedAt => Mail.ReceivedAt;

    /// <summary>Дата получения в локальном времени — день и месяц.</summary>
    public string ReceivedAtFormatted
    {
        get
        {
            var local = Mail.ReceivedAt;
            // A value of Unspecified kind is treated as UTC here, and a Local value stays as it
            // is.
            local = local.ToLocalTime();
            return local.ToString("dd.MM");
        }
    }

    /// <summary>Полная дата получения для тултипа.</summary>
    public string ReceivedAtFullFormatted
    {
        get
        {
            var local = Mail.ReceivedAt;
            local = local.ToLocalTime();
            return local.ToString("dd.MM.yyyy HH:mm");
        }
    }

    /// <summary>
    /// HTML полноформатного письма: исходный HTML как есть (без обрезки);
    /// для текстового письма — экранированный текст во <c>&lt;pre&gt;</c>.
    /// </summary>
    public string BodyHtml
    {
        get
        {
            // Only a body containing '<' is treated as markup; plain text without it goes to the
            // escaped <pre> branch below.
            if (!string.IsNullOrEmpty(Mail.Body) && Mail.Body!.Contains('<'))
            {
                var original = Mail.Body!;
                // A full document is kept as it is, apart from a UTF-8 charset and a forced white
                // background with dark text.
                if (original.Contains("<html", StringComparison.OrdinalIgnoreCase))
                {
                    var headInsert = "<meta charset=\"utf-8\"/><style>body{background-color:#fff!important;color:#222;}</style>";
                    var headIdx = original.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                    // Inserting just before </head> places the injected style after the letter's
                    // own head content.
                    if (headIdx >= 0)
                        return original.Insert(headIdx, headInsert);

                    // This cannot be -1, because the case-insensitive Contains check above already
                    // found "<html".
                    var htmlIdx = original.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
                    // Finds the end of the opening tag. For "<html><body>x" htmlEnd is 5, so the
                    // new head is inserted at index 6.
                    var htmlEnd = original.IndexOf('>', htmlIdx);
                    if (htmlEnd >= 0)
                        return original.Insert(htmlEnd + 1, "<head>" + headInsert + "</head>");

                    // An unterminated "<html" tag leaves nowhere to insert, so the body is
                    // returned unchanged.
                    return original;
                }

                // An HTML fragment without <html> is wrapped in a full document with the same
                // styling as plain text.
                return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head>"
                     + "<body style=\"font-family:Segoe UI,sans-serif;font-size:13px;margin:8px;"
                     + "background-color:#fff;color:#222;\">" + original + "</body></html>";
            }

            // Encoding makes any markup in the text show literally. With no text at all, the
            // result is an empty <pre>.
            var text = WebUtility.HtmlEncode(Mail.BodyText ?? Mail.Body ?? string.Empty);
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head>"
                 + "<body style=\"font-family:Segoe UI,sans-serif;font-size:13px;margin:8px;"
                 + "background-color:#fff;color:#222;\">"
                 + "<pre style=\"white-space:pre-wrap;word-wrap:break-word;\">" + text + "</pre>"
                 + "</body></html>";
        }
    }

    /// <summary>Текст письма: текстовая версия, иначе исходное тело.</summary>
    public string? BodyText => Mail.BodyText ?? Mail.Body;

    /// <summary>Есть тело письма — доступен переключатель просмотра HTML.</summary>
    public bool HasHtmlBody => !string.IsNullOrEmpty(Mail.Body);

    /// <summary>Вложения письма.</summary>
    public IReadOnlyList<MailAttachment> Attachments => Mail.Attachments;

    /// <summary>Есть хотя бы одно вложение.</summary>
    public bool HasAttachments => Mail.Attachments.Count > 0;

    /// <summary>Выбранный вариант разметки письма.</summary>
    public AssigneeOption? SelectedAssignee
    {
        get => _selectedAssignee;
        set => SetProperty(ref _selectedAssignee, value);
    }

    /// <summary>
    /// Предложенный вариант разметки. <see langword="null"/> — предложения нет,
    /// письмо придётся разметить вручную.
    /// </summary>
    public AssigneeOption? SuggestedAssignee { get; set; }

    /// <summary>
    /// Уверенность предложения автоматической маршрутизации.
    /// <see langword="null"/> — предложение ручное или отсутствует.
    /// </summary>
    public float? SuggestionConfidence { get; set; }

    /// <summary>Идёт обработка письма.</summary>
    public bool IsProcessing
    {
        get => _isProcessing;
        set => SetProperty(ref _isProcessing, value);
    }

    /// <summary>Письмо уже обработано.</summary>
    public bool IsProcessed
    {
        get => _isProcessed;
        set => SetProperty(ref _isProcessed, value);
    }

    /// <summary>Результат обработки письма.</summary>
    public string? ResultMessage
    {
        get => _resultMessage;
        set => SetProperty(ref _resultMessage, value);
    }

    /// <summary>
    /// Создаёт ViewModel письма.
    /// </summary>
    /// <param name="mail">Письмо.</param>
    public MailItemViewModel(MailMessage mail)
    {
        Mail = mail;
    }
}
