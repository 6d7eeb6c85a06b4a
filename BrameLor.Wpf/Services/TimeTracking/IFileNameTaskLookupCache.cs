using BrameLor.Application.Tasks.Common;
using BrameLor.Application.VFS.Common;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Remembers the server's answers to "which tasks hold a file of this name" and "which files of a
/// project have this name", so the time tracker asks once per name; attaches, detaches and drive
/// changes patch or drop what they touch.
/// </summary>
public interface IFileNameTaskLookupCache
{
    Task<IReadOnlyList<TaskFileMatchDto>> GetOrLoadTasksByFileNameAsync(
        string fileName, bool hasExtension, Func<Task<IReadOnlyList<TaskFileMatchDto>>> load);

    Task<IReadOnlyList<ProjectFileMatchDto>> GetOrLoadProjectFileByNameAsync(
        string fileName, Guid projectId, bool hasExtension, Func<Task<IReadOnlyList<ProjectFileMatchDto>>> load);

    void PatchTaskFileAttached(TaskFileMatchDto match);
    void PatchTaskFileDetached(Guid taskId, string fileName, bool hasExtension);
    void InvalidateTasksByFileName(string fileName);
    void InvalidateForProject(Guid projectId);
}
