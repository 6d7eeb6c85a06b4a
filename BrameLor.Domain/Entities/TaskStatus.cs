namespace BrameLor.Domain.Entities;

/// <summary>
/// A task status lookup row; Id 4 is the completed status.
/// </summary>
public class TaskStatus
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
