using System.Net;
using System.Net.Http.Json;
using BrameLor.Application.Tasks.Commands;
using BrameLor.Application.Tasks.Common;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Tasks over HTTP (api/tasks). A failed request throws HttpRequestException with its status, which
/// the task screens turn into their messages; a task that is not found reads as null, and attaching
/// or detaching a file answers whether the server did it.
/// </summary>
public class TaskService : ITaskService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<TaskService> _logger;

    public TaskService(HttpClient httpClient, ILogger<TaskService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<TaskDto>> GetTasksByProjectAsync(Guid projectId) =>
        await ReadAsync<List<TaskDto>>(await _httpClient.GetAsync($"api/tasks/project/{projectId}")) ?? [];

    public async Task<TaskDto?> GetTaskByIdAsync(Guid taskId)
    {
        var response = await _httpClient.GetAsync($"api/tasks/{taskId}");
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        return await ReadAsync<TaskDto>(response);
    }

    public async Task<bool> IsTaskActiveAsync(Guid taskId) =>
        await ReadAsync<bool>(await _httpClient.GetAsync($"api/tasks/{taskId}/active"));

    public async Task<TaskDto> CreateTaskAsync(CreateTaskCommand command) =>
        await ReadAsync<TaskDto>(await _httpClient.PostAsJsonAsync("api/tasks", command));

    public async Task UpdateTaskAsync(UpdateTaskCommand command) =>
        (await _httpClient.PutAsJsonAsync($"api/tasks/{command.Id}", command)).EnsureSuccessStatusCode();

    public async Task DeleteTaskAsync(Guid taskId) =>
        (await _httpClient.DeleteAsync($"api/tasks/{taskId}")).EnsureSuccessStatusCode();

    public async Task<TaskDto> RecordAssigneeTaskOpenedAsync(Guid taskId) =>
        await ReadAsync<TaskDto>(await _httpClient.PostAsync($"api/tasks/{taskId}/opened", null));

    public async Task<TaskDto> SetAssigneeCompletionAsync(Guid taskId, bool isCompleted) =>
        await ReadAsync<TaskDto>(await _httpClient.PutAsJsonAsync(
            $"api/tasks/{taskId}/completion", new { IsCompleted = isCompleted }));

    public async Task<TaskDto> SetAssigneeCompletionForUserAsync(Guid taskId, long assigneeUserId, bool isCompleted) =>
        await ReadAsync<TaskDto>(await _httpClient.PutAsJsonAsync(
            $"api/tasks/{taskId}/assignees/{assigneeUserId}/completion", new { IsCompleted = isCompleted }));

    public async Task<TasksStatisticsModel> GetTasksStatisticsAsync() =>
        await ReadAsync<TasksStatisticsModel>(await _httpClient.GetAsync("api/tasks/statistics"));

    public async Task<IReadOnlyCollection<TaskDto>> GetMyTasksAsync() =>
        await ReadAsync<List<TaskDto>>(await _httpClient.GetAsync("api/tasks/my")) ?? [];

    public async Task<IReadOnlyCollection<TaskTimelineItemModel>> GetMyTasksTimelineAsync() =>
        await ReadAsync<List<TaskTimelineItemModel>>(await _httpClient.GetAsync("api/tasks/my/timeline")) ?? [];

    public async Task<IReadOnlyCollection<TaskUnreadCountersModel>> GetTasksUnreadCountersAsync(IReadOnlyCollection<Guid> taskIds)
    {
        // No ids, no request: the lists ask with whatever they show, which may be nothing.
        if (taskIds.Count == 0)
            return [];
        return await ReadAsync<List<TaskUnreadCountersModel>>(await _httpClient.PostAsJsonAsync(
            "api/tasks/unread-counters", new { TaskIds = taskIds })) ?? [];
    }

    public async Task MarkTaskSectionViewedAsync(Guid taskId, TaskViewedSectionModel section) =>
        (await _httpClient.PostAsJsonAsync($"api/tasks/{taskId}/viewed", new { Section = (int)section }))
            .EnsureSuccessStatusCode();

    public async Task<IReadOnlyCollection<TaskFileDto>> GetTaskFilesAsync(Guid taskId) =>
        await ReadAsync<List<TaskFileDto>>(await _httpClient.GetAsync($"api/tasks/{taskId}/files")) ?? [];

    public async Task<bool> AttachFileToTaskAsync(Guid taskId, Guid fileId, string attachmentType = "Attachment", string? description = null, bool isRequired = false)
    {
        var response = await _httpClient.PostAsJsonAsync($"api/tasks/{taskId}/files", new
        {
            FileId = fileId,
            AttachmentType = attachmentType,
            Description = description,
            IsRequired = isRequired
        });
        return await SucceededAsync(response, "прикрепления файла", taskId, fileId);
    }

    public async Task<bool> DetachFileFromTaskAsync(Guid taskId, Guid fileId) =>
        await SucceededAsync(await _httpClient.DeleteAsync($"api/tasks/{taskId}/files/{fileId}"), "открепления файла", taskId, fileId);

    private async Task<bool> SucceededAsync(HttpResponseMessage response, string operation, Guid taskId, Guid fileId)
    {
        if (response.IsSuccessStatusCode)
            return true;
        _logger.LogWarning("Ошибка {Operation} {FileId} к задаче {TaskId}: {Status} {Body}",
            operation, fileId, taskId, (int)response.StatusCode, await response.Content.ReadAsStringAsync());
        return false;
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}
