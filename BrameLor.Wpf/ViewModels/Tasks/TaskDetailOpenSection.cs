/*
 * Sections a task detail view can open on; Default is the zero value.
 */
namespace BrameLor.Wpf.ViewModels.Tasks;

public enum TaskDetailOpenSection
{
    Default,
    Comments,
    Files,
    Checklists,
}
