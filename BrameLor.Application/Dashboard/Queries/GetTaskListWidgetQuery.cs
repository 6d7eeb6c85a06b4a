/*
 * Request for the task list widget: up to Count items, default 10.
 */
using MediatR;
using BrameLor.Application.Dashboard.Common;

namespace BrameLor.Application.Dashboard.Queries;

public record GetTaskListWidgetQuery(int Count = 10) : IRequest<IEnumerable<TaskListItemDto>>;
