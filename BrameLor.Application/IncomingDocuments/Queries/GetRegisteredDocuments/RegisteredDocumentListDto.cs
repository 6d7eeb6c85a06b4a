
namespace BrameLor.Application.IncomingDocuments.Queries.GetRegisteredDocuments;

/// <summary>
/// DTO зарегистрированного входящего документа для списка реестра.
/// </summary>
public record RegisteredDocumentListDto
{
    /// <summary>
    /// ID документа.
    /// </summary>
    public long Id { get; init; }

    /// <summary>
    /// Регистрационный номер.
    /// </summary>
    public required string RegistrationNumber { get; init; }

    /// <summary>
    /// Дата регистрации.
    /// </summary>
    public DateTime RegisteredAt { get; init; }

    /// <summary>
    /// Email отправителя.
    /// </summary>
    public required string SenderEmail { get; init; }

    /// <summary>
    /// Тема письма.
    /// </summary>
    public string? Subject { get; init; }

    /// <summary>
    /// Исполнитель.
    /// </summary>
    public string? AssigneeName { get; init; }

    /// <summary>
    /// Message-ID письма.
    /// </summary>
    public required string MessageId { get; init; }

    /// <summary>
    /// Дата доставки письма.
    /// </summary>
    public DateTime ReceivedAt { get; init; }
}
