using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Projects.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Queries;

/// <summary>
/// Запрос для получения всех проектов с данными для timeline canvas.
/// </summary>
public sealed record GetProjectsTimelineQuery : IRequest<IReadOnlyCollection<ProjectTimelineItemDto>>;
