namespace BrameLor.Domain.Entities;

/// <summary>
/// A named right that roles grant, such as "Просмотр задач".
/// </summary>
public class Permission
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
