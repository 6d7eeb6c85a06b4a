/*
 * Defines a MediatR request with no parameters whose response type is TasksStatisticsDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Dashboard.Queries;

public record GetTasksStatisticsQuery : IRequest<TasksStatisticsDto>;
