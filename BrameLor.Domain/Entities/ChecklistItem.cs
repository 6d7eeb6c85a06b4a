namespace BrameLor.Domain.Entities;

/// <summary>
/// One item of a checklist, kept in Order.
/// </summary>
public class ChecklistItem
{
    public Guid Id { get; set; }

    public Guid ChecklistId { get; set; }

    public string Title { get; set; } = string.Empty;

    public bool IsCompleted { get; set; }

    public int Order { get; set; }

    public Checklist Checklist { get; set; } = null!;
}
