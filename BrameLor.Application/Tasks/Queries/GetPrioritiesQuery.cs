/*
 * Query for the full list of task priorities.
 */
using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Queries;

public record GetPrioritiesQuery() : IRequest<IEnumerable<PriorityDto>>;
