namespace BrameLor.Domain.Entities;

/// <summary>
/// A registered incoming mail document with its registration number.
/// </summary>
public class IncomingDocument
{
    public long Id { get; set; }

    /// <summary>
    /// Unique in the database, so a mail with the same MessageId is registered at most once.
    /// </summary>
    public string MessageId { get; set; } = string.Empty;

    public DateTime RegisteredAt { get; set; }

    /// <summary>
    /// May be null, unlike the other text fields here.
    /// </summary>
    public string? RegistrationNumber { get; set; }

    public string SenderEmail { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public string? BodyPreview { get; set; }

    public DateTime ReceivedAt { get; set; }

    public long RegisteredById { get; set; }

    public long? AssigneeId { get; set; }

    public string Status { get; set; } = string.Empty;

    public Guid? TaskId { get; set; }

    public User? Assignee { get; set; }
}
