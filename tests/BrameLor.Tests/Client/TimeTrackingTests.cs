using BrameLor.Application.Tasks.Common;
using BrameLor.Application.VFS.Common;
using BrameLor.Wpf.Configuration;
using BrameLor.Wpf.Services.TimeTracking;
using Microsoft.Extensions.Options;

namespace BrameLor.Tests.Client;

public class TimeTrackingTests
{
    [Theory]
    [InlineData("Report.docx - Word", "Report.docx", true)]
    [InlineData("Microsoft Excel - Book1.xlsx", "Book1.xlsx", true)]
    [InlineData("Autodesk AutoCAD 2024 - [Plan.dwg]", "Plan.dwg", true)]
    [InlineData("*notes.txt - Блокнот", "notes.txt", true)]
    [InlineData(@"C:\Docs\plan.pdf - Adobe Acrobat Reader", "plan.pdf", true)]
    [InlineData("Отчёт - финал.docx - Word", "Отчёт - финал.docx", true)]
    [InlineData("Report.docx [Режим совместимости] - Word", "Report.docx", true)]
    [InlineData("Document1 - Word", "Document1", false)]
    [InlineData("Версия 1.2 - Блокнот", "Версия 1.2", false)]
    public void A_window_title_names_its_document(string title, string fileName, bool hasExtension)
    {
        // The titles cover an app name after or before " - ", a bracketed name, a leading "*", a
        // full path, " - " inside the file name and a bracketed mode marker after the name. A name
        // with no extension still parses, with HasExtension false.
        var parsed = new WindowTitleFileNameParser().Parse(title);

        Assert.NotNull(parsed);
        Assert.Equal(fileName, parsed.FileName);
        Assert.Equal(hasExtension, parsed.HasExtension);
        // The base name drops the extension only when HasExtension is true, so "Версия 1.2" keeps
        // its ".2".
        Assert.Equal(hasExtension ? Path.GetFileNameWithoutExtension(fileName) : fileName, parsed.BaseNameWithoutExtension);
    }

    /// <summary>
    /// A null or blank title gives null, and so does one with no " - " part, such as "Проводник".
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("Проводник")]
    public void A_title_without_a_document_names_none(string? title) =>
        Assert.Null(new WindowTitleFileNameParser().Parse(title));

    [Fact]
    public async Task The_lookup_cache_loads_a_name_once_and_follows_attaches_detaches_and_drive_changes()
    {
        var cache = new FileNameTaskLookupCache(Options.Create(new TimeTrackingSettings()));
        var loads = 0;
        var first = new TaskFileMatchDto { TaskId = Guid.NewGuid(), ProjectId = Guid.NewGuid(), FileName = "Plan.dwg" };
        Task<IReadOnlyList<TaskFileMatchDto>> Load()
        {
            loads++;
            return Task.FromResult<IReadOnlyList<TaskFileMatchDto>>([first]);
        }

        // A name with an extension and one without it are cached under separate keys, so these two
        // calls make two loads. The keys ignore case, so "PLAN.DWG" below is a hit.
        await cache.GetOrLoadTasksByFileNameAsync("plan.dwg", true, Load);
        await cache.GetOrLoadTasksByFileNameAsync("plan", false, Load);
        Assert.Single(await cache.GetOrLoadTasksByFileNameAsync("PLAN.DWG", true, Load));
        Assert.Equal(2, loads);

        var attached = new TaskFileMatchDto { TaskId = Guid.NewGuid(), ProjectId = first.ProjectId, FileName = "Plan.dwg" };
        // The attach patch goes into both cached keys without a load, and the newest task comes
        // first.
        cache.PatchTaskFileAttached(attached);
        Assert.Equal([attached.TaskId, first.TaskId], (await cache.GetOrLoadTasksByFileNameAsync("Plan.dwg", true, Load)).Select(m => m.TaskId));
        Assert.Equal(2, (await cache.GetOrLoadTasksByFileNameAsync("plan", false, Load)).Count);

        // The detach patch also removes the task from both keys, and the load count stays at 2.
        cache.PatchTaskFileDetached(first.TaskId, "Plan.dwg", true);
        Assert.Equal([attached.TaskId], (await cache.GetOrLoadTasksByFileNameAsync("plan", false, Load)).Select(m => m.TaskId));
        Assert.Equal(2, loads);

        // After invalidation the next read reloads. Load returns only the first task, so the
        // patched-in task is gone.
        cache.InvalidateTasksByFileName("Plan.dwg");
        Assert.Equal([first.TaskId], (await cache.GetOrLoadTasksByFileNameAsync("plan.dwg", true, Load)).Select(m => m.TaskId));
        Assert.Equal(3, loads);

        var projectLoads = 0;
        Task<IReadOnlyList<ProjectFileMatchDto>> LoadProject()
        {
            projectLoads++;
            return Task.FromResult<IReadOnlyList<ProjectFileMatchDto>>([new ProjectFileMatchDto { FileName = "Plan.dwg" }]);
        }
        await cache.GetOrLoadProjectFileByNameAsync("Plan.dwg", first.ProjectId, true, LoadProject);
        await cache.GetOrLoadProjectFileByNameAsync("Plan.dwg", first.ProjectId, true, LoadProject);
        // This drops both the project-file entry and the task entries for the project's names: two
        // project loads (75 and 78 but not 76) and a fourth task load.
        cache.InvalidateForProject(first.ProjectId);
        await cache.GetOrLoadProjectFileByNameAsync("Plan.dwg", first.ProjectId, true, LoadProject);
        await cache.GetOrLoadTasksByFileNameAsync("plan.dwg", true, Load);
        Assert.Equal((2, 4), (projectLoads, loads));
    }
}
