/*
 * Shell navigation. CurrentViewModel holds the view model being shown, and CurrentViewModelChanged
 * signals when it changes. Targets are reached by view model type, by task id, or by project id,
 * optionally with the project's name, description and files folder. Back and forward history is
 * exposed through CanGoBack/CanGoForward and GoBack/GoForward.
 */
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Services;

public interface INavigationService
{
    ViewModelBase CurrentViewModel { get; }
    event Action? CurrentViewModelChanged;
    /// <summary>
    /// The constraint to ViewModelBase matches the type of CurrentViewModel.
    /// </summary>
    void NavigateTo<TViewModel>() where TViewModel : ViewModelBase;
    void NavigateToTaskDetail(Guid taskId);
    void NavigateToProjectDetail(Guid projectId);
    void NavigateToProjectDetail(Guid projectId, string projectName, string projectDescription);
    /// <summary>Детали проекта на вкладке «Файлы» с областью категорий-папок для пути (как в полном списке задачи).</summary>
    void NavigateToProjectFilesFolder(Guid projectId, string projectName, string projectDescription, string filesFolderPath, Guid? selectFileId = null);
    bool CanGoBack { get; }
    bool CanGoForward { get; }
    void GoBack();
    void GoForward();
    void PushCurrentState();
}
