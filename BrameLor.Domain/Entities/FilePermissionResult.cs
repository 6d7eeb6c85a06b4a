namespace BrameLor.Domain.Entities;

/// <summary>
/// The answer of a file permission check.
/// </summary>
public class FilePermissionResult
{
    public bool IsAllowed { get; set; }
}
