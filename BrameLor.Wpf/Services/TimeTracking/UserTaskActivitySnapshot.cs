namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// The task the user last worked on in a project, and when.
/// </summary>
public sealed record UserTaskActivitySnapshot(Guid TaskId, Guid ProjectId, DateTime LastInteractionAt);
