namespace BrameLor.Domain.Entities;

/// <summary>
/// A mail message that was handled, so it is not handled again.
/// </summary>
public class ProcessedMail
{
    public string MessageId { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public DateTime ProcessedAt { get; set; }

    public long ProcessedById { get; set; }
}
