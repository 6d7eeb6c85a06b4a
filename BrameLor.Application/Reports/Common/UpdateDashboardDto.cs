namespace BrameLor.Application.Reports.Common;

/// <summary>
/// DTO для обновления дашборда
/// </summary>
public class UpdateDashboardDto
{
    /// <summary>
    /// Название дашборда
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
