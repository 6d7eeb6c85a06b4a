namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Приоритет хранения файла в кэше.
/// </summary>
public enum CachePriority
{
    /// <summary>
    /// Values rise with priority, so numeric comparisons order them from Low to Critical.
    /// </summary>
    Low = 0,
    Normal = 1,
    High = 2,
    Critical = 3
}
