namespace BrameLor.Application.Reports.Common;

/// <summary>
/// DTO для создания дашборда
/// </summary>
public class CreateDashboardDto
{
    /// <summary>
    /// Название дашборда
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
