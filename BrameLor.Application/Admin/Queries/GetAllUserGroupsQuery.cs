using BrameLor.Application.Admin.Common;
using MediatR;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Запрос на получение всех групп пользователей.
/// </summary>
public record GetAllUserGroupsQuery : IRequest<List<UserGroupDto>>;
