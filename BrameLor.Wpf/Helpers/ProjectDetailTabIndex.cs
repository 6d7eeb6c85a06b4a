namespace BrameLor.Wpf.Helpers;

/// <summary>Индексы вкладок детального просмотра проекта (порядок заголовков в ProjectDetailView).</summary>
public static class ProjectDetailTabIndex
{
    /// <summary>
    /// Values must match the order of tab headers in the view; reordering tabs means updating
    /// these.
    /// </summary>
    public const int Files = 0;
    public const int Tasks = 1;
    public const int Discussion = 2;
    public const int Summary = 3;
    public const int Team = 4;
}
