using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.ViewModels
{
    /// <summary>
    /// Модель задачи для отображения в UI
    /// </summary>
    public class TaskDisplayModel
    {
        public TaskDto Task { get; }
        public string StatusName { get; }
        public string PriorityName { get; }
        public string ProjectName { get; }

        public TaskDisplayModel(TaskDto task, string statusName, string priorityName, string projectName = "")
        {
            Task = task;
            StatusName = statusName;
            PriorityName = priorityName;
            ProjectName = projectName;
        }

        // Свойства для удобного доступа к данным задачи
        public Guid Id => Task.Id;
        public string Title => Task.Title;
        public string Description => Task.Description;
        public DateTime? DeadlineAt => Task.DeadlineAt;
    }
}
