namespace BrameLor.Domain.Entities;

/// <summary>
/// A user's membership of a user group.
/// </summary>
public class UserGroupMember
{
    public Guid Id { get; set; }

    public long UserId { get; set; }

    public Guid UserGroupId { get; set; }

    public DateTime AddedAt { get; set; }

    public User User { get; set; } = null!;

    public UserGroup UserGroup { get; set; } = null!;
}
