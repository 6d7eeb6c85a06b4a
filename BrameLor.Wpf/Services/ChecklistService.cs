/*
 * Calls the server's checklist and checklist-item endpoints, one request per method through the
 * injected HttpClient. EnsureSuccessStatusCode turns any failure status into HttpRequestException;
 * the only exception is GetChecklistByIdAsync, which maps 404 to null. Paths start with "/", so
 * they resolve from the root of the client's BaseAddress, and any path segment in that address is
 * dropped.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Реализация сервиса для работы с чек-листами через API
/// </summary>
public class ChecklistService : IChecklistService
{
    private readonly HttpClient _httpClient;

    public ChecklistService(HttpClient httpClient)
    {
        // Fails at construction instead of at the first call.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<IEnumerable<ChecklistDto>> GetChecklistsByTaskIdAsync(Guid taskId)
    {
        var response = await _httpClient.GetAsync($"/api/tasks/{taskId}/checklists");
        response.EnsureSuccessStatusCode();

        var checklists = await response.Content.ReadFromJsonAsync<IEnumerable<ChecklistDto>>();
        // A JSON null body becomes an empty list, so callers can enumerate the result without a
        // null check.
        return checklists ?? new List<ChecklistDto>();
    }

    public async Task<ChecklistDto?> GetChecklistByIdAsync(Guid checklistId)
    {
        var response = await _httpClient.GetAsync($"/api/checklists/{checklistId}");
        
        // Only 404 becomes null; other failure statuses still throw below.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ChecklistDto>();
    }

    public async Task<Guid> CreateChecklistAsync(Guid taskId, string title)
    {
        var command = new { TaskId = taskId, Title = title };
        var response = await _httpClient.PostAsJsonAsync("/api/checklists", command);
        
        response.EnsureSuccessStatusCode();
        // The server must answer with the new id as a JSON string that parses as a GUID; otherwise
        // reading throws.
        return await response.Content.ReadFromJsonAsync<Guid>();
    }

    public async Task UpdateChecklistAsync(Guid checklistId, string newTitle)
    {
        var command = new { Id = checklistId, Title = newTitle };
        var response = await _httpClient.PutAsJsonAsync($"/api/checklists/{checklistId}", command);
        
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteChecklistAsync(Guid checklistId)
    {
        var response = await _httpClient.DeleteAsync($"/api/checklists/{checklistId}");
        response.EnsureSuccessStatusCode();
    }

    public async Task<Guid> AddChecklistItemAsync(Guid checklistId, string text)
    {
        var command = new { ChecklistId = checklistId, Text = text };
        var response = await _httpClient.PostAsJsonAsync("/api/checklist-items", command);
        
        response.EnsureSuccessStatusCode();
        // Same as CreateChecklistAsync: the created item's id is read from the body as a GUID.
        return await response.Content.ReadFromJsonAsync<Guid>();
    }

    public async Task UpdateChecklistItemAsync(Guid checklistId, Guid itemId, string text, bool isCompleted)
    {
        var command = new { ChecklistId = checklistId, Id = itemId, Text = text, IsCompleted = isCompleted };
        // The URL names the item by itemId alone; the body repeats it together with the checklist
        // id and completion flag.
        var response = await _httpClient.PutAsJsonAsync($"/api/checklist-items/{itemId}", command);
        
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteChecklistItemAsync(Guid checklistId, Guid itemId)
    {
        var response = await _httpClient.DeleteAsync($"/api/checklist-items/{itemId}");
        response.EnsureSuccessStatusCode();
    }
}
