/*
 * Query asking for all checklists of the task identified by TaskId.
 */
using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Queries;

public record GetChecklistsByTaskQuery(Guid TaskId) : IRequest<IEnumerable<ChecklistDto>>;
