namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Offers to attach a file to a task once their association is strong enough.
/// </summary>
public interface IWeakAssociationAttachPromptService
{
    void TryPromptAttachIfNeeded(Guid taskId, Guid projectId, Guid fileId, string fileName, string taskTitle, int strength);
}
