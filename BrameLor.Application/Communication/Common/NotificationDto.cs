/*
 * Data shape for one user notification: string type and text, an optional entity type and id it
 * points to, and read state with its time.
 */
namespace BrameLor.Application.Communication.Common;

public class NotificationDto
{
    public Guid Id { get; set; }
    public long UserId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ReadAt { get; set; }
}
