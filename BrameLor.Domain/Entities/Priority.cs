namespace BrameLor.Domain.Entities;

/// <summary>
/// A task priority lookup row.
/// </summary>
public class Priority
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
