/*
 * Task sections passed to MarkTaskSectionViewedAsync; the values start at 1, not 0.
 */
namespace BrameLor.Wpf.Services;

public enum TaskViewedSectionModel
{
    Comments = 1,
    Files = 2
}
