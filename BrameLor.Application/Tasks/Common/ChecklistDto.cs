namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Чек-лист задачи с пунктами.
/// </summary>
public record ChecklistDto(Guid Id, Guid TaskId, string Title, List<ChecklistItemDto> Items);
