namespace BrameLor.Wpf.ViewModels.Projects.Files;

/// <summary>
/// What the version diff window shows: two versions of a file as text, their labels and the count
/// of lines added and removed.
/// </summary>
public class FileDiffViewModel : ViewModelBase
{
    public string FileName { get; init; } = string.Empty;
    public string OldVersionLabel { get; init; } = string.Empty;
    public string NewVersionLabel { get; init; } = string.Empty;
    public string OldText { get; init; } = string.Empty;
    public string NewText { get; init; } = string.Empty;
    public int AddedLines { get; init; }
    public int RemovedLines { get; init; }
}
