/*
 * Parameterless query for the timeline of tasks tied to the current user.
 */
using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Queries;

public sealed record GetMyTasksTimelineQuery : IRequest<IReadOnlyCollection<TaskTimelineItemDto>>;
