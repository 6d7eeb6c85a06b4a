/*
 * Declares a request that returns project DTOs and carries a count defaulting to five.
 */
#nullable enable
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Projects.Common;
using Mapster;

namespace BrameLor.Application.Dashboard.Queries;

public record GetRecentProjectsWidgetQuery(int Count = 5) : IRequest<IEnumerable<ProjectDto>>;
