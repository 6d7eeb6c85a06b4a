using BrameLor.Application.Projects.Common;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.VFS.Common;
using BrameLor.Application.VFS.Queries.GetFileLocation;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.ViewModels.Projects.Files;

namespace BrameLor.Tests.Client;

public class ProjectsTests
{
    /// <summary>A summary counter's parameter filters the project's tasks by the server's status names.</summary>
    [Theory]
    [InlineData("Upcoming", new[] { "Новая", "На проверке", "Отклонена" })]
    [InlineData("inprogress", new[] { "В работе" })]
    [InlineData("Completed", new[] { "Завершена" })]
    [InlineData("Total", new[] { "Новая", "В работе", "На проверке", "Завершена", "Отклонена" })]
    public void A_summary_counter_filters_the_tasks_of_its_category(string parameter, string[] expected)
    {
        string[] statuses = { "Новая", "В работе", "На проверке", "Завершена", "Отклонена" };

        // Category names parse without regard to case ("inprogress"). "Total" matches every
        // status.
        Assert.True(ProjectTaskSummaryClassifier.TryParseCategory(parameter, out var category));
        Assert.Equal(expected, statuses.Where(s => ProjectTaskSummaryClassifier.MatchesCategory(s, category)));
    }

    [Fact]
    public void A_tree_folder_lists_its_subfolders_when_first_expanded_and_keeps_trying_after_a_failure()
    {
        var files = new FolderListing();
        // A folder with children starts with a single null child, so the tree shows an expander
        // before anything is loaded.
        var node = new FileItemViewModel(files) { Name = "Проект", Path = "/Проект", IsDirectory = true, HasChildren = true };
        Assert.Equal(new FileItemViewModel?[] { null }, node.Children);

        // A failed load turns IsExpanded back to false and keeps the placeholder, so the next
        // expansion tries again.
        files.Fail = true;
        node.IsExpanded = true;
        Assert.False(node.IsExpanded);
        Assert.Single(node.Children);

        files.Fail = false;
        node.IsExpanded = true;
        // The listing came back as "B", "A" and is shown sorted by name. Each child's path is
        // built under the parent.
        Assert.Equal(new[] { "A", "B" }, node.Children.Select(c => c.Name));
        Assert.Equal(new[] { "/Проект/A", "/Проект/B" }, node.Children.Select(c => c.Path));
        // "A" has subfolders, so it gets its own placeholder; "B" has none and stays empty.
        Assert.Null(node.Children[0].Children.SingleOrDefault());
        Assert.Empty(node.Children[1].Children);

        // Collapsing and expanding again does not reload. The two calls are the failed one and the
        // successful one.
        node.IsExpanded = false;
        node.IsExpanded = true;
        Assert.Equal(2, files.Calls);
    }

    /// <summary>The drive's listing of one folder (answered at once, so a node loads within its setter): "B" and "A", of which only "A" has subfolders.</summary>
    private sealed class FolderListing : IFileService
    {
        public bool Fail { get; set; }
        public int Calls { get; private set; }

        public Task<DirectoryTreeDto> GetFileTreeAsync(string virtualPath = "/")
        {
            // Failed requests are counted too, so the test can see that a retry happened.
            Calls++;
            // The failure is returned as a faulted task rather than thrown, so it surfaces where
            // the node awaits the call.
            if (Fail)
                return Task.FromException<DirectoryTreeDto>(new IOException("drive not mounted"));
            return Task.FromResult(new DirectoryTreeDto
            {
                Path = virtualPath,
                Folders =
                {
                    new FileMetadataDto { Name = "B", Path = virtualPath + "/B", IsDirectory = true },
                    new FileMetadataDto { Name = "A", Path = virtualPath + "/A", IsDirectory = true, HasChildren = true }
                }
            });
        }

        /// <summary>
        /// Only GetFileTreeAsync is used. Every other member throws, so any unexpected call fails
        /// the test.
        /// </summary>
        public event EventHandler<FileSystemChangedEventArgs>? FileSystemChanged { add { } remove { } }
        public DirectoryTreeDto GetFileTree(string virtualPath = "/") => throw new NotSupportedException();
        public FileMetadataDto GetFileMetadata(string virtualPath) => throw new NotSupportedException();
        public Task<FileMetadataDto> GetFileMetadataAsync(string virtualPath) => throw new NotSupportedException();
        public CreateFileResult CreateFolder(string virtualPath) => throw new NotSupportedException();
        public Task<CreateFileResult> CreateFolderAsync(string virtualPath) => throw new NotSupportedException();
        public bool DeleteFile(string virtualPath, bool isDirectory) => throw new NotSupportedException();
        public Task<bool> DeleteFileAsync(string virtualPath, bool isDirectory) => throw new NotSupportedException();
        public bool RenameFile(string oldVirtualPath, string newVirtualPath) => throw new NotSupportedException();
        public Task<bool> RenameFileAsync(string oldVirtualPath, string newVirtualPath) => throw new NotSupportedException();
        public UploadResult UploadFile(string localFilePath, string virtualPath) => throw new NotSupportedException();
        public Task<UploadResult> UploadFileAsync(string localFilePath, string virtualPath) => throw new NotSupportedException();
        public byte[] ReadFile(string virtualPath) => throw new NotSupportedException();
        public Task<byte[]> ReadFileAsync(string virtualPath) => throw new NotSupportedException();
        public bool DownloadFile(string virtualPath, string localDestinationPath) => throw new NotSupportedException();
        public Task<bool> DownloadFileAsync(string virtualPath, string localDestinationPath) => throw new NotSupportedException();
        public bool OpenFile(string virtualPath) => throw new NotSupportedException();
        public Task<bool> OpenFileAsync(string virtualPath) => throw new NotSupportedException();
        public string? GetPhysicalPath(string virtualPath) => throw new NotSupportedException();
        public Task<FileLocationDto?> GetFileLocationAsync(Guid fileId) => throw new NotSupportedException();
        public Task<IEnumerable<TaskDto>> GetRelatedTasksAsync(string virtualPath) => throw new NotSupportedException();
        public Task<IReadOnlyList<TaskFileMatchDto>> GetTasksByFileNameAsync(string fileName, bool hasExtension = true) => throw new NotSupportedException();
        public Task<IReadOnlyList<ProjectFileMatchDto>> GetProjectFilesByNameAsync(string fileName, Guid projectId, bool hasExtension = true) => throw new NotSupportedException();
        public Task<IEnumerable<ProjectDto>> GetRelatedProjectsAsync(string virtualPath) => throw new NotSupportedException();
        public Task<List<FileVersionInfoDto>> GetFileVersionsAsync(string virtualPath) => throw new NotSupportedException();
        public Task<byte[]> DownloadFileVersionAsync(string virtualPath, int versionNumber) => throw new NotSupportedException();
    }
}
