using BrameLor.Application.Admin.Common;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Запрос сводки системы для администратора.
/// </summary>
public record GetSystemDashboardQuery : IRequest<SystemDashboardDto>;
