namespace BrameLor.Wpf.Services;

/// <summary>
/// The body of a project creation; ManagerId is left to the server when not set.
/// </summary>
public sealed record CreateProjectRequest(string Name, string Description, int Priority)
{
    public long? ManagerId { get; init; }
}

/// <summary>
/// The new name and description of a project.
/// </summary>
public sealed record UpdateProjectRequest(string Name, string Description);
