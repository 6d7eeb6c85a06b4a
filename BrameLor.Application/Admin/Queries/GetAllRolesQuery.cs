using BrameLor.Application.Admin.Common;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Запрос на получение всех ролей системы.
/// </summary>
public record GetAllRolesQuery : IRequest<List<RoleDto>>;
