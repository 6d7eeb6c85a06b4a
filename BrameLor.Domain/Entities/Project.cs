namespace BrameLor.Domain.Entities;

/// <summary>
/// A project with its members and tasks; ManagerId is the user who leads it.
/// </summary>
public class Project
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public long ManagerId { get; set; }

    public DateTime CreatedAt { get; set; }

    public bool IsArchived { get; set; }

    public ICollection<ProjectMember> Members { get; set; } = new List<ProjectMember>();

    public ICollection<Task> Tasks { get; set; } = new List<Task>();
}
