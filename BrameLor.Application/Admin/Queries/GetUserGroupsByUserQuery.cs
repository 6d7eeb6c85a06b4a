using BrameLor.Application.Admin.Common;
using MediatR;

namespace BrameLor.Application.Admin.Queries
{
    /// <summary>
    /// Запрос для получения всех групп пользователя.
    /// </summary>
    public record GetUserGroupsByUserQuery : IRequest<List<UserGroupDto>>
    {
        /// <summary>
        /// Gets the unique identifier of the user.
        /// </summary>
        public required long UserId { get; init; }
    }
}
