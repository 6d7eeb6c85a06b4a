using MediatR;

namespace BrameLor.Application.Reports.Commands.UpdateDashboard;

/// <summary>
/// Команда обновления дашборда
/// </summary>
public class UpdateDashboardCommand : IRequest<Unit>
{
    /// <summary>
    /// Идентификатор дашборда
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Название дашборда
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
