/*
 * Task sort orders: newest first, or deadline ascending or descending.
 */
namespace BrameLor.Wpf.ViewModels.Tasks;

public enum TaskSortOption
{
    NewestFirst,
    DeadlineAsc,
    DeadlineDesc,
}
