namespace BrameLor.Domain.Entities;

/// <summary>
/// A place where a file version's content is stored.
/// </summary>
public class FileLocation
{
    public Guid Id { get; set; }

    public Guid FileVersionId { get; set; }

    public string StoragePath { get; set; } = string.Empty;

    public string StorageType { get; set; } = string.Empty;

    public bool IsAvailable { get; set; }
}
