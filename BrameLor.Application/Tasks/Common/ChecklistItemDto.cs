namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Пункт чек-листа.
/// </summary>
public record ChecklistItemDto(Guid Id, Guid ChecklistId, string Title, bool IsCompleted, int Order);
