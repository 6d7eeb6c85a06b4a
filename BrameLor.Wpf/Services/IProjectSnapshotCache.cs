using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services;

/// <summary>Immutable-style snapshots; invalidate or upsert instead of in-place mutation on shared lists.</summary>
public interface IProjectSnapshotCache
{
    /// <summary>
    /// Try methods never load; only GetOrLoadProjectsAsync calls the loader.
    /// </summary>
    bool TryGetProject(Guid projectId, out ProjectSnapshot snapshot);
    bool TryGetProjects(out IReadOnlyList<ProjectSnapshot> projects);
    Task<IReadOnlyList<ProjectSnapshot>> GetOrLoadProjectsAsync(Func<Task<IEnumerable<ProjectModel>>> loader);
    void Invalidate();
    void UpsertProject(ProjectModel project);
    void RemoveProject(Guid projectId);
}
