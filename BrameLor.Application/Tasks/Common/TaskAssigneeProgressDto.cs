namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Прогресс исполнителя по задаче: когда начал / когда выполнено. Любая из дат может быть null
/// (ещё не приступил).
/// </summary>
public record TaskAssigneeProgressDto(
    long UserId,
    DateTime? StartedAt,
    DateTime? CompletedAt);
