namespace BrameLor.Domain.Entities;

/// <summary>
/// One stored version of a file; NasPath and Locations say where its content lies.
/// </summary>
public class FileVersion
{
    public Guid Id { get; set; }

    public long FileSize { get; set; }

    public Guid FileId { get; set; }

    public int VersionNumber { get; set; }

    public string? FileHash { get; set; }

    public DateTime CreatedAt { get; set; }

    public long CreatedById { get; set; }

    public string ChangeDescription { get; set; } = string.Empty;

    public bool IsMajorVersion { get; set; }

    public string NasPath { get; set; } = string.Empty;

    public User CreatedBy { get; set; } = null!;

    public ICollection<FileLocation> Locations { get; set; } = new List<FileLocation>();

    /// <summary>
    /// The first available location, else the first one; null when none is loaded.
    /// </summary>
    public FileLocation? GetPrimaryLocation() => Locations.FirstOrDefault(l => l.IsAvailable) ?? Locations.FirstOrDefault();
}
