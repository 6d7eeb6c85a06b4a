/*
 * Checklist operations for a task. Checklists are listed and created by task id, and after that
 * they are addressed by their own id. Items are always addressed by the checklist id plus the item
 * id, and the create methods return the new Guid.
 */
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Services;

public interface IChecklistService
{
    Task<IEnumerable<ChecklistDto>> GetChecklistsByTaskIdAsync(Guid taskId);
    Task<ChecklistDto?> GetChecklistByIdAsync(Guid checklistId);
    Task<Guid> CreateChecklistAsync(Guid taskId, string title);
    Task UpdateChecklistAsync(Guid checklistId, string newTitle);
    Task DeleteChecklistAsync(Guid checklistId);
    Task<Guid> AddChecklistItemAsync(Guid checklistId, string text);
    /// <summary>
    /// Text and completion are sent together, so toggling an item means passing its current text as
    /// well.
    /// </summary>
    Task UpdateChecklistItemAsync(Guid checklistId, Guid itemId, string text, bool isCompleted);
    Task DeleteChecklistItemAsync(Guid checklistId, Guid itemId);
}
