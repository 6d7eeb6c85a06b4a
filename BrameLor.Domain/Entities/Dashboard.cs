namespace BrameLor.Domain.Entities;

/// <summary>
/// A user's report dashboard of widgets.
/// </summary>
public class Dashboard
{
    public Guid Id { get; set; }

    public long OwnerId { get; set; }

    public string Name { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public User Owner { get; set; } = null!;

    public ICollection<Widget> Widgets { get; set; } = new List<Widget>();
}
