using BrameLor.Application.Admin.Common;
using MediatR;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Команда для создания бэкапа базы данных
/// </summary>
public record CreateDatabaseBackupCommand : IRequest<DatabaseBackupJobDto>
{
}
