/*
 * Project file picker modes: attach to a task, new task, or chat.
 */
namespace BrameLor.Wpf.ViewModels.Tasks;

public enum PickProjectFileDialogMode
{
    AttachToExistingTask,
    SelectForNewTask,
    SelectForChat,
}
