/*
 * Carries a task status id and its name.
 */
namespace BrameLor.Application.Tasks.Common;

public record TaskStatusDto(long Id, string Name);
