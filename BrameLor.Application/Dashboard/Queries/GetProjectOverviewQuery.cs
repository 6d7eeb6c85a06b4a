using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Dashboard.Queries;

/// <summary>
/// Сводка по проекту: бюджет, трудоёмкость, участники
/// </summary>
public record GetProjectOverviewQuery(Guid ProjectId) : IRequest<ProjectOverviewDto>;
