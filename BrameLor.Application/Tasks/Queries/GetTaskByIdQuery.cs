/*
 * Query for a single task by Id, answered with Common.TaskDto.
 */
using BrameLor.Application.Tasks.Common;
using MediatR;

namespace BrameLor.Application.Tasks.Queries;

public record GetTaskByIdQuery(Guid Id) : IRequest<Common.TaskDto>;
