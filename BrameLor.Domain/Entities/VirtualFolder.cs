/*
 * Models a folder tree through parent and child links, and its helpers walk those links in memory
 * without ever reading the stored Path.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameLor.Domain.Entities;

public class VirtualFolder
{
    public Guid Id { get; set; }

    [Required]
    public string Name { get; set; } = string.Empty;

    public Guid? ProjectId { get; set; }

    public Project? Project { get; set; }

    public Guid? ParentFolderId { get; set; }

    public VirtualFolder? ParentFolder { get; set; }

    public string? Description { get; set; }

    [Required]
    public string Path { get; set; } = string.Empty;

    public List<VirtualFolder> ChildFolders { get; set; } = new();

    public DateTime CreatedAt { get; set; } = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
     public long CreatedById { get; set; }

    public User CreatedBy { get; set; } = null!;

    public string? Metadata { get; set; }

    public bool IsRoot() => ParentFolderId == null;

    public int GetDepth()
    {
        // Counts ancestor links, so a folder whose ParentFolderId is set but whose ParentFolder is
        // not loaded reports 0, the same as a root.
        if (IsRoot()) return 0;

        int depth = 0;
        var current = ParentFolder;

        while (current != null)
        {
            depth++;
            current = current.ParentFolder;
        }

        return depth;
    }

    public string GetFullPath()
    {
        // A root yields /Name; for a folder B under root A, the loop inserts B then A to give
        // /A/B.
        if (IsRoot()) return $"/{Name}";

        var pathParts = new List<string>();
        var current = this;

        while (current != null)
        {
            pathParts.Insert(0, current.Name);
            current = current.ParentFolder;
        }

        return "/" + string.Join("/", pathParts);
    }

    public bool IsParentOf(Guid folderId)
    {
        // Recurses through the loaded children, so a matching descendant at any depth counts, not
        // just a direct child.
        return ChildFolders.Any(child =>
            child.Id == folderId || child.IsParentOf(folderId));
    }
}
