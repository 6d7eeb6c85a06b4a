namespace BrameLor.Domain.Entities;

/// <summary>
/// A titled checklist of a task.
/// </summary>
public class Checklist
{
    public Guid Id { get; set; }

    public Guid TaskId { get; set; }

    public string Title { get; set; } = string.Empty;

    public ICollection<ChecklistItem> Items { get; set; } = new List<ChecklistItem>();
}
