/*
 * Works out which task an activity interval's time belongs to by trying file sources in a fixed
 * order and returning at the first match. The file name parsed from the window title and the last
 * file opened in the VFS during the interval are checked first against task–file links, then
 * against weak associations, then against files in the project of a recent task. Every matching
 * step resets a counter of unconfirmed intervals. If nothing matches, a limited run of intervals
 * goes at half weight to the last active task, and after that the interval gets no task. Each
 * step's outcome is kept in a trace that is logged at debug level together with the result.
 */
using BrameLor.Application.Tasks.Common;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>Определяет задачу для интервала по цепочке шагов 1–5.</summary>
public class TaskTimeAssignmentService(
    WindowTitleFileNameParser windowParser,
    IVfsFileActivityTracker vfsTracker,
    IUserTaskActivityTracker userTaskTracker,
    IFileNameTaskLookupCache lookupCache,
    IFileService fileService,
    ITaskWeakFileAssociationTracker weakTracker,
    IVfsProjectResolver projectResolver,
    IWeakAssociationAttachPromptService attachPrompt,
    ILogger<TaskTimeAssignmentService> logger) : ITaskTimeAssignmentService
{
    /// <summary>
    /// Cap on back-to-back fallback intervals. With 10, intervals 1–10 of an unconfirmed run get
    /// the 50% fallback and the 11th gets no task.
    /// </summary>
    private const int MaxConsecutiveFallback = 10;
    /// <summary>
    /// Instance state that carries over between calls, so the count spans successive intervals
    /// resolved by the same instance. Only a match in steps 1–4 (including 2.5) clears it. A
    /// no-task result leaves it at the cap, so later intervals keep getting no task until some step
    /// matches.
    /// </summary>
    private int _consecutiveUnconfirmed;

    public async Task<TaskTimeAssignment> ResolveForIntervalAsync(
        string? windowTitle,
        DateTime intervalStart,
        DateTime intervalEnd,
        CancellationToken cancellationToken = default)
    {
        // parsed can be null, and so can its FileName. In both cases parsedName is null, and every
        // title-based step is skipped.
        var parsed = windowParser.Parse(windowTitle);
        var parsedName = parsed?.FileName is null
            ? null
            : WindowTitleFileNameParser.NormalizeFileNameForLookup(parsed.FileName);
        // Read once and reused by step 1, the step 5 fallback and the trace. Steps 3 and 4 pick
        // their own task per project.
        var lastTask = userTaskTracker.GetLastTask();
        var trace = new IntervalAssignmentTrace(parsedName, lastTask?.TaskId);

        // Шаг 1 — заголовок окна + задача
        if (parsedName is not null)
        {
            // No virtual path or project is passed here, so PickTaskIdAsync skips the VFS-context
            // choice and decides by last task or attach time.
            var (assignment, matchCount) = await TryTaskFileMatchAsync(
                parsedName, parsed!.HasExtension, parsedName, null, null,
                TimeLogAssignmentMethod.WindowTitleTaskFile, "заголовок окна", lastTask, cancellationToken);
            // Trace values are "ok(n)" or "miss(n)", where n is the number of linked tasks found.
            // "miss(-1)" means the lookup threw. Step1 stays at its default "skip" when no name
            // was parsed.
            trace.Step1 = assignment is not null ? $"ok({matchCount})" : $"miss({matchCount})";
            if (assignment is not null)
            {
                ResetUnconfirmed();
                LogIntervalTrace(trace, assignment);
                return assignment;
            }
        }

        // Шаг 2 — VFS + задача
        var vfsFile = vfsTracker.GetLastFileInInterval(intervalStart, intervalEnd);
        trace.VfsFileName = vfsFile?.FileName;
        if (vfsFile is not null)
        {
            var vfsName = vfsFile.FileName;
            // The VFS name is passed as-is, without the normalization applied to the title name.
            // Its path and project let PickTaskIdAsync choose among several linked tasks.
            var (assignment, matchCount) = await TryTaskFileMatchAsync(
                vfsName, System.IO.Path.HasExtension(vfsFile.FileName), vfsFile.FileName, vfsFile.VirtualPath, vfsFile.ProjectId,
                TimeLogAssignmentMethod.VfsTaskFile, "последний открытый в VFS", lastTask, cancellationToken);
            trace.Step2 = assignment is not null ? $"ok({matchCount})" : $"miss({matchCount})";
            if (assignment is not null)
            {
                ResetUnconfirmed();
                LogIntervalTrace(trace, assignment);
                return assignment;
            }
        }
        else
            trace.Step2 = "skip";

        // Шаг 2.5 — косвенная связка 50%
        var weakFileName = vfsFile?.FileName ?? parsedName;
        // Takes the extension flag from the same source as weakFileName: the VFS file when there
        // is one, otherwise the parsed title.
        var weakHasExt = vfsFile is not null
            ? System.IO.Path.HasExtension(vfsFile.FileName)
            : parsed?.HasExtension ?? true;
        if (weakFileName is not null)
        {
            var (weakAssignment, matchCount) = await TryWeakAssociationMatchAsync(
                weakFileName, weakHasExt, vfsFile?.VirtualPath, vfsFile?.ProjectId,
                TimeLogAssignmentMethod.WeakAssociation50,
                vfsFile is not null ? "последний открытый в VFS" : "заголовок окна",
                cancellationToken);
            trace.Step25 = weakAssignment is not null ? $"ok({matchCount})" : $"miss({matchCount})";
            if (weakAssignment is not null)
            {
                ResetUnconfirmed();
                LogIntervalTrace(trace, weakAssignment);
                return weakAssignment;
            }
        }
        else
            trace.Step25 = "skip";

        // Шаг 3 — файл в активном проекте
        if (parsedName is not null)
        {
            // Step 3 passes no path or project, so this resolves to the overall last task. If
            // there is none, the step records "miss(noLastTask)".
            var lastTaskForParsed = await ResolveLastTaskForFileAsync(null, parsedName, null, cancellationToken);
            if (lastTaskForParsed is not null)
            {
                // Matches when a file of that name exists in the last task's project. The whole
                // interval then goes to that task.
                var (assignment, matchCount) = await TryProjectFileMatchAsync(
                    parsedName, parsed!.HasExtension, parsedName, lastTaskForParsed,
                    TimeLogAssignmentMethod.WindowTitleProject, "заголовок окна", cancellationToken);
                trace.Step3 = assignment is not null ? $"ok({matchCount})" : $"miss({matchCount})";
                if (assignment is not null)
                {
                    ResetUnconfirmed();
                    LogIntervalTrace(trace, assignment);
                    return assignment;
                }
            }
            else
                trace.Step3 = "miss(noLastTask)";
        }
        else
            trace.Step3 = "skip";

        // Шаг 4 — VFS + файл в проекте
        if (vfsFile is not null)
        {
            // Prefers the last task of the VFS file's project, given directly or resolved from its
            // path. Otherwise it uses the overall last task.
            var lastTaskForVfs = await ResolveLastTaskForFileAsync(
                vfsFile.VirtualPath, vfsFile.FileName, vfsFile.ProjectId, cancellationToken);
            if (lastTaskForVfs is not null)
            {
                var (assignment, matchCount) = await TryProjectFileMatchAsync(
                    vfsFile.FileName, System.IO.Path.HasExtension(vfsFile.FileName), vfsFile.FileName, lastTaskForVfs,
                    TimeLogAssignmentMethod.VfsProject, "последний открытый в VFS", cancellationToken);
                trace.Step4 = assignment is not null ? $"ok({matchCount})" : $"miss({matchCount})";
                if (assignment is not null)
                {
                    ResetUnconfirmed();
                    LogIntervalTrace(trace, assignment);
                    return assignment;
                }
            }
            else
                trace.Step4 = "miss(noLastTask)";
        }
        else
            trace.Step4 = "skip";

        // Шаг 5 — fallback
        var sourceFileName = vfsFile?.FileName ?? parsedName;
        // The source name is recorded on the fallback assignment only. The no-task result carries
        // no file name.
        var normalizedSource = sourceFileName is not null
            ? WindowTitleFileNameParser.NormalizeFileNameForLookup(sourceFileName)
            : null;

        // Example: after nine unconfirmed intervals the counter is 9, so this one passes, becomes
        // 10 and gets "(10/10)". The next unconfirmed interval fails 10 < 10. With no last task
        // the fallback is skipped without touching the counter.
        if (lastTask is not null && _consecutiveUnconfirmed < MaxConsecutiveFallback)
        {
            _consecutiveUnconfirmed++;
            var reason = $"Без подтверждения файла: 50% к последней задаче ({_consecutiveUnconfirmed}/{MaxConsecutiveFallback})";
            // Half weight, marked unconfirmed. The counter is not reset, so each fallback moves
            // the run toward the cap.
            var fallback = new TaskTimeAssignment(lastTask.TaskId, 0.5, reason, false, normalizedSource,
                TimeLogAssignmentMethod.Fallback50);
            trace.Step5 = $"ok({_consecutiveUnconfirmed}/{MaxConsecutiveFallback})";
            LogIntervalTrace(trace, fallback);
            return fallback;
        }

        trace.Step5 = "miss(exhausted)";
        // Weight 1 with a null task id and no source file. The reason text states that the time is
        // not counted to a project.
        var noTask = new TaskTimeAssignment(null, 1, "Время не засчитано к проекту: задача не определена", false, null,
            TimeLogAssignmentMethod.None);
        LogIntervalTrace(trace, noTask);
        return noTask;
    }

    /// <summary>
    /// Writes one debug line per interval with every step's outcome. Null names and ids are shown
    /// as "—".
    /// </summary>
    private void LogIntervalTrace(IntervalAssignmentTrace trace, TaskTimeAssignment result)
    {
        logger.LogDebug(
            "⏱️ Assignment: parsed={Parsed}, vfs={Vfs}, lastTask={LastTask}, S1={S1}, S2={S2}, S25={S25}, S3={S3}, S4={S4}, S5={S5} → {Method}, task={TaskId}, file={File}",
            trace.ParsedFileName ?? "—",
            trace.VfsFileName ?? "—",
            trace.LastTaskId?.ToString() ?? "—",
            trace.Step1,
            trace.Step2,
            trace.Step25,
            trace.Step3,
            trace.Step4,
            trace.Step5,
            result.Method,
            result.TaskId?.ToString() ?? "—",
            result.SourceFileName ?? "—");
    }

    /// <summary>
    /// Looks up tasks linked to the file through the cache, with the file service query as the
    /// loader. The task is chosen with PickTaskIdAsync. Returns the assignment with the number of
    /// linked tasks, (null, 0) when there are none, or (null, -1) on any exception.
    /// </summary>
    private async Task<(TaskTimeAssignment? Assignment, int MatchCount)> TryTaskFileMatchAsync(
        string lookupName,
        bool hasExtension,
        string displayFileName,
        string? virtualPath,
        Guid? vfsProjectId,
        TimeLogAssignmentMethod method,
        string sourceLabel,
        UserTaskActivitySnapshot? lastTask,
        CancellationToken cancellationToken)
    {
        try
        {
            var matches = await lookupCache.GetOrLoadTasksByFileNameAsync(
                lookupName,
                hasExtension,
                () => fileService.GetTasksByFileNameAsync(lookupName, hasExtension));
            if (matches.Count == 0)
                return (null, 0);

            var taskId = await PickTaskIdAsync(matches, lastTask, virtualPath, vfsProjectId, cancellationToken);
            // Cannot throw: PickTaskIdAsync only returns ids taken from the non-empty matches
            // list.
            var match = matches.First(m => m.TaskId == taskId);
            // Side effect: the chosen task becomes the last active task, which feeds lastTask and
            // the fallback in later intervals.
            userTaskTracker.RecordLastActiveTask(match.TaskId, match.ProjectId);
            var reason = $"Файл «{displayFileName}» ({sourceLabel}) → задача «{match.TaskTitle}»";
            return (FullAssignment(taskId, displayFileName, method, reason), matches.Count);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Ошибка lookup задач по файлу {FileName}", lookupName);
            return (null, -1);
        }
    }

    /// <summary>
    /// Step 2.5. Finds a weak task link for the file, checks that a file of that name exists in the
    /// linked project, offers to attach it, and assigns half the time. Results follow the same
    /// (null, 0) / (null, -1) convention as the other matchers.
    /// </summary>
    private async Task<(TaskTimeAssignment? Assignment, int MatchCount)> TryWeakAssociationMatchAsync(
        string lookupName,
        bool hasExtension,
        string? virtualPath,
        Guid? vfsProjectId,
        TimeLogAssignmentMethod method,
        string sourceLabel,
        CancellationToken cancellationToken)
    {
        try
        {
            // A project id from the VFS wins. A virtual path is resolved only when no id was
            // supplied.
            var projectId = vfsProjectId;
            if (projectId is null && virtualPath is not null)
                projectId = await projectResolver.TryResolveProjectIdFromVirtualPathAsync(virtualPath, cancellationToken);

            // The weak tracker picks the task and project, so the project lookup below uses
            // match.ProjectId rather than projectId.
            var match = weakTracker.TryGetBestMatch(lookupName, virtualPath, projectId);
            if (match is null)
                return (null, 0);

            var projectFiles = await lookupCache.GetOrLoadProjectFileByNameAsync(
                lookupName,
                match.ProjectId,
                hasExtension,
                () => fileService.GetProjectFilesByNameAsync(lookupName, match.ProjectId, hasExtension));
            if (projectFiles.Count == 0)
                return (null, 0);

            // Prefers a case-insensitive exact name match and otherwise takes the first file
            // returned. The list is non-empty here, so the index is in range.
            var file = projectFiles.FirstOrDefault(f =>
                f.FileName.Equals(lookupName, StringComparison.OrdinalIgnoreCase))
                ?? projectFiles[0];

            // The prompt gets the weak link's task and project, the chosen file's id, and the link
            // strength.
            attachPrompt.TryPromptAttachIfNeeded(
                match.TaskId,
                match.ProjectId,
                file.FileId,
                lookupName,
                projectFiles.First().FileName,
                match.Strength);

            var reason = $"Косвенная связь «{lookupName}» ({sourceLabel}, сила {match.Strength}) → задача";
            return (
                new TaskTimeAssignment(
                    match.TaskId,
                    0.5,
                    reason,
                    false,
                    lookupName,
                    TimeLogAssignmentMethod.WeakAssociation50),
                projectFiles.Count);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Ошибка weak association для {FileName}", lookupName);
            return (null, -1);
        }
    }

    /// <summary>
    /// Steps 3 and 4. Only checks that a file of that name exists in lastTask's project. There is
    /// no task–file link, so the result always goes to lastTask.TaskId. Errors return (null, -1).
    /// </summary>
    private async Task<(TaskTimeAssignment? Assignment, int MatchCount)> TryProjectFileMatchAsync(
        string lookupName,
        bool hasExtension,
        string displayFileName,
        UserTaskActivitySnapshot lastTask,
        TimeLogAssignmentMethod method,
        string sourceLabel,
        CancellationToken cancellationToken)
    {
        try
        {
            var projectFiles = await lookupCache.GetOrLoadProjectFileByNameAsync(
                lookupName,
                lastTask.ProjectId,
                hasExtension,
                () => fileService.GetProjectFilesByNameAsync(lookupName, lastTask.ProjectId, hasExtension));
            if (projectFiles.Count == 0)
                return (null, 0);

            var reason = $"Файл «{displayFileName}» ({sourceLabel}) в проекте → последняя задача";
            return (FullAssignment(lastTask.TaskId, displayFileName, method, reason), projectFiles.Count);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Ошибка lookup файла в проекте {ProjectId}", lastTask.ProjectId);
            return (null, -1);
        }
    }

    /// <summary>
    /// Project resolution order: the given VFS project id, then the project resolved from a
    /// non-blank path, then none. Falls back to the overall last task when no project is found or
    /// that project has no last task.
    /// </summary>
    private async Task<UserTaskActivitySnapshot?> ResolveLastTaskForFileAsync(
        string? virtualPath,
        string fileName,
        Guid? vfsProjectId,
        CancellationToken cancellationToken)
    {
        var projectId = vfsProjectId;
        if (projectId is null && !string.IsNullOrWhiteSpace(virtualPath))
            projectId = await projectResolver.TryResolveProjectIdFromVirtualPathAsync(virtualPath, cancellationToken);

        if (projectId is not null)
        {
            var forProject = userTaskTracker.GetLastTaskForProject(projectId.Value);
            if (forProject is not null)
                return forProject;
        }

        return userTaskTracker.GetLastTask();
    }

    /// <summary>
    /// Choice order: VFS context, then the last task if it is among the matches, then the most
    /// recently attached match. Example: matches A (attached earlier) and B (later), no VFS
    /// context, last task C not in the list → B.
    /// </summary>
    private async Task<Guid> PickTaskIdAsync(
        IReadOnlyList<TaskFileMatchDto> matches,
        UserTaskActivitySnapshot? lastTask,
        string? virtualPath,
        Guid? vfsProjectId,
        CancellationToken cancellationToken)
    {
        // The VFS-context pick is attempted only when there is a non-blank path or a project id.
        // Step 1 never has either.
        if (!string.IsNullOrWhiteSpace(virtualPath) || vfsProjectId is not null)
        {
            var vfsTaskId = await TryPickTaskIdByVfsContextAsync(
                matches, lastTask, virtualPath, vfsProjectId, cancellationToken);
            if (vfsTaskId is not null)
                return vfsTaskId.Value;
        }

        if (lastTask is not null)
        {
            var preferred = matches.FirstOrDefault(m => m.TaskId == lastTask.TaskId);
            if (preferred is not null)
                return preferred.TaskId;
        }

        // matches is non-empty (checked by the caller), so First cannot throw.
        return matches.OrderByDescending(m => m.AttachedAt).First().TaskId;
    }

    /// <summary>
    /// Returns null when nothing in the VFS context decides, which lets PickTaskIdAsync fall
    /// through to the last task or the newest link.
    /// </summary>
    private async Task<Guid?> TryPickTaskIdByVfsContextAsync(
        IReadOnlyList<TaskFileMatchDto> matches,
        UserTaskActivitySnapshot? lastTask,
        string? virtualPath,
        Guid? vfsProjectId,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(virtualPath))
        {
            // Path comparison ignores case, slash direction, outer whitespace and trailing
            // slashes.
            var normalizedVfsPath = NormalizeVirtualPath(virtualPath);
            var byPath = matches.FirstOrDefault(m =>
                !string.IsNullOrWhiteSpace(m.VirtualPath) &&
                string.Equals(NormalizeVirtualPath(m.VirtualPath), normalizedVfsPath, StringComparison.OrdinalIgnoreCase));
            if (byPath is not null)
                return byPath.TaskId;
        }

        // Reached even when a path was given but matched no link. The project is then taken from
        // the id or resolved from that path.
        var projectId = vfsProjectId;
        if (projectId is null && !string.IsNullOrWhiteSpace(virtualPath))
            projectId = await projectResolver.TryResolveProjectIdFromVirtualPathAsync(virtualPath, cancellationToken);

        if (projectId is null)
            return null;

        var forProject = matches.Where(m => m.ProjectId == projectId.Value).ToList();
        if (forProject.Count == 1)
            return forProject[0].TaskId;

        if (forProject.Count > 1)
        {
            // The last task is preferred only when it belongs to this same project. Otherwise the
            // newest link within the project wins.
            if (lastTask is not null && lastTask.ProjectId == projectId.Value)
            {
                var preferred = forProject.FirstOrDefault(m => m.TaskId == lastTask.TaskId);
                if (preferred is not null)
                    return preferred.TaskId;
            }

            return forProject.OrderByDescending(m => m.AttachedAt).First().TaskId;
        }

        return null;
    }

    /// <summary>
    /// Example: "\Docs\a\ " → "/Docs/a/ " → "/Docs/a/" → "/Docs/a".
    /// </summary>
    private static string NormalizeVirtualPath(string path) =>
        path.Replace('\\', '/').Trim().TrimEnd('/');

    /// <summary>
    /// A confirmed match: full weight 1 and the confirmed flag set to true.
    /// </summary>
    private static TaskTimeAssignment FullAssignment(
        Guid taskId,
        string sourceFileName,
        TimeLogAssignmentMethod method,
        string reason) =>
        new(taskId, 1, reason, true, sourceFileName, method);

    private void ResetUnconfirmed() => _consecutiveUnconfirmed = 0;

    /// <summary>
    /// Per-interval diagnostics. Step fields default to "skip" and are overwritten only by steps
    /// that run.
    /// </summary>
    private sealed class IntervalAssignmentTrace
    {
        public IntervalAssignmentTrace(string? parsedFileName, Guid? lastTaskId)
        {
            ParsedFileName = parsedFileName;
            LastTaskId = lastTaskId;
        }

        public string? ParsedFileName { get; }
        public string? VfsFileName { get; set; }
        public Guid? LastTaskId { get; }
        public string Step1 { get; set; } = "skip";
        public string Step2 { get; set; } = "skip";
        public string Step25 { get; set; } = "skip";
        public string Step3 { get; set; } = "skip";
        public string Step4 { get; set; } = "skip";
        public string Step5 { get; set; } = "skip";
    }
}
