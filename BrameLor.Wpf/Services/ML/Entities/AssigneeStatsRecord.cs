using System.ComponentModel.DataAnnotations;

namespace BrameLor.Wpf.Services.ML.Entities;

/// <summary>
/// How often an assignee was chosen for registered mail, keyed by the classifier's label.
/// </summary>
public class AssigneeStatsRecord
{
    [Key]
    public string AssigneeKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int SelectionCount { get; set; }
    public DateTime LastSelectedAt { get; set; }
}
