using BrameLor.Wpf.Services.Reports.Models;

namespace BrameLor.Wpf.Services.Reports;

/// <summary>
/// The user's report dashboards and their widgets.
/// </summary>
public interface IDashboardsService
{
    Task<List<DashboardModel>> GetUserDashboardsAsync(long userId, CancellationToken cancellationToken = default);
    Task<DashboardModel?> GetDashboardByIdAsync(Guid dashboardId, CancellationToken cancellationToken = default);
    Task<DashboardModel?> CreateDashboardAsync(string name, long ownerId, CancellationToken cancellationToken = default);
    Task<bool> DeleteDashboardAsync(Guid dashboardId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Type, config and position all travel as plain strings. Position may be left out and then
    /// stays null.
    /// </summary>
    Task<WidgetModel?> AddWidgetAsync(Guid dashboardId, string type, string config, string? position = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removing a widget takes both the dashboard id and the widget id.
    /// </summary>
    Task<bool> DeleteWidgetAsync(Guid dashboardId, Guid widgetId, CancellationToken cancellationToken = default);
    Task<WidgetDataModel?> GetWidgetDataAsync(Guid dashboardId, Guid widgetId, CancellationToken cancellationToken = default);
}
