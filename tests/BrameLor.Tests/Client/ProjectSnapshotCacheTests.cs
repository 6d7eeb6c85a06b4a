using BrameLor.Wpf.Services;

namespace BrameLor.Tests.Client;

public class ProjectSnapshotCacheTests
{
    [Fact]
    public async Task A_load_that_failed_at_once_is_tried_again_on_the_next_call()
    {
        var cache = new ProjectSnapshotCache();
        var project = new ProjectModel { Id = Guid.NewGuid(), Name = "Мост", CreatedAt = DateTime.UtcNow };

        await Assert.ThrowsAsync<HttpRequestException>(() =>
            cache.GetOrLoadProjectsAsync(() => Task.FromException<IEnumerable<ProjectModel>>(new HttpRequestException())));
        var projects = await cache.GetOrLoadProjectsAsync(() => Task.FromResult<IEnumerable<ProjectModel>>([project]));

        Assert.Equal(project.Id, Assert.Single(projects).Id);
    }

    [Fact]
    public async Task A_load_overtaken_by_an_invalidate_neither_fills_the_cache_nor_drops_the_newer_load()
    {
        var cache = new ProjectSnapshotCache();
        var before = new TaskCompletionSource<IEnumerable<ProjectModel>>();
        var after = new TaskCompletionSource<IEnumerable<ProjectModel>>();
        var newLoads = 0;
        Task<IEnumerable<ProjectModel>> LoadAfter() { newLoads++; return after.Task; }
        var renamed = new ProjectModel { Id = Guid.NewGuid(), Name = "Мост", CreatedAt = DateTime.UtcNow };

        var first = cache.GetOrLoadProjectsAsync(() => before.Task);
        cache.Invalidate();
        var second = cache.GetOrLoadProjectsAsync(LoadAfter);
        before.SetResult([new ProjectModel { Id = renamed.Id, Name = "Старый мост", CreatedAt = renamed.CreatedAt }]);
        await first;

        Assert.False(cache.TryGetProjects(out _));
        var third = cache.GetOrLoadProjectsAsync(LoadAfter);
        after.SetResult([renamed]);

        Assert.Equal("Мост", Assert.Single(await second).Name);
        Assert.Equal("Мост", Assert.Single(await third).Name);
        Assert.Equal(1, newLoads);
        Assert.True(cache.TryGetProject(renamed.Id, out var cached));
        Assert.Equal("Мост", cached!.Name);
    }
}
