namespace BrameLor.Wpf.Services.ML;

/// <summary>
/// Suggests an assignee for a mail and learns from the user's choices.
/// </summary>
public interface IMailClassifierService
{
    bool IsModelReady { get; }
    int TotalTrainingSamples { get; }
    event EventHandler<MlTrainingStatusEventArgs>? TrainingStatusChanged;
    void LoadModel();
    (string Label, float Score)? Predict(string subject, string senderDomain, string bodyPreview);
    Task AddTrainingSampleAsync(string subject, string senderEmail, string senderDomain, string bodyPreview,
        string label, string? labelDisplayName = null);
    Task<int> RetrainOnDataAsync(IReadOnlyList<MailTrainingData> trainingData);
}
