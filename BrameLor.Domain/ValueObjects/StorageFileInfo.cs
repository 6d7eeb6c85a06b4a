namespace BrameLor.Domain.ValueObjects;

/// <summary>
/// What a storage backend reports of a stored file.
/// </summary>
public class StorageFileInfo
{
    public string? ContentType { get; set; }
}
