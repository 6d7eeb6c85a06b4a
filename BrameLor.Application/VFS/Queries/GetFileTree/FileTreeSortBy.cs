using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.VFS.Queries.GetFileTree;

/// <summary>
/// Sort field for file tree results (API may send "PathSegments" for backward compatibility).
/// </summary>
public enum FileTreeSortBy
{
    /// <summary>
    /// Sort by name.
    /// </summary>
    Name,
    
    /// <summary>
    /// Sort by creation date.
    /// </summary>
    CreatedAt,
    
    /// <summary>
    /// Sort by last modified date.
    /// </summary>
    LastModifiedAt,
    
    /// <summary>
    /// Sort by file size.
    /// </summary>
    Size,
    
    /// <summary>
    /// Sort by file extension.
    /// </summary>
    Extension
}

/// <summary>
/// Sort direction for file tree results.
/// </summary>
public enum SortDirection
{
    /// <summary>
    /// Sort ascending.
    /// </summary>
    Ascending,
    
    /// <summary>
    /// Sort descending.
    /// </summary>
    Descending
}
