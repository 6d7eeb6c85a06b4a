/*
 * Carries a priority's id and display name as an immutable record.
 */
namespace BrameLor.Application.Tasks.Common;

public record PriorityDto(long Id, string Name);
