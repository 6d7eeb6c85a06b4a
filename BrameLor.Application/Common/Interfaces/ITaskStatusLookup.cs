using BrameLor.Application.Tasks.Common;

namespace BrameLor.Application.Common.Interfaces;

/// <summary>Compact status IDs / names for analytics queries (per project or entire membership).</summary>
public interface ITaskStatusLookup
{
    /// <summary>
    /// Returns the whole status id-to-name map in a single call.
    /// </summary>
    Task<TaskStatusNameMap> GetMapAsync(CancellationToken cancellationToken = default);
}
