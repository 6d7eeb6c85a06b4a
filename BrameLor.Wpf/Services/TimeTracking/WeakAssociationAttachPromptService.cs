using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BrameLor.Wpf.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BrameLor.Wpf.Services.TimeTracking;

public class WeakAssociationAttachPromptService : IWeakAssociationAttachPromptService
{
    private readonly IDialogService _dialogService;
    private readonly ITaskService _taskService;
    private readonly IFileNameTaskLookupCache _lookupCache;
    private readonly ITaskFileChangeNotifier _fileChangeNotifier;
    private readonly IOptions<TimeTrackingSettings> _settings;
    private readonly ILogger<WeakAssociationAttachPromptService> _logger;
    /// <summary>
    /// Each task and file pair is offered at most once for the life of this service, whatever the
    /// user answers.
    /// </summary>
    private readonly HashSet<(Guid TaskId, Guid FileId)> _prompted = new();

    public WeakAssociationAttachPromptService(
        IDialogService dialogService,
        ITaskService taskService,
        IFileNameTaskLookupCache lookupCache,
        ITaskFileChangeNotifier fileChangeNotifier,
        IOptions<TimeTrackingSettings> settings,
        ILogger<WeakAssociationAttachPromptService> logger)
    {
        _dialogService = dialogService;
        _taskService = taskService;
        _lookupCache = lookupCache;
        _fileChangeNotifier = fileChangeNotifier;
        _settings = settings;
        _logger = logger;
    }

    public void TryPromptAttachIfNeeded(Guid taskId, Guid projectId, Guid fileId, string fileName, string taskTitle, int strength)
    {
        var threshold = _settings.Value.WeakAssociation.StrengthThresholdForAttachPrompt;
        if (strength < threshold)
        {
            return;
        }

        lock (_prompted)
        {
            // The pair is marked before the dialog is shown, so concurrent calls cannot both
            // prompt; a dismissed or failed prompt is not asked again.
            if (!_prompted.Add((taskId, fileId)))
            {
                return;
            }
        }

        // Fire-and-forget: failures are caught and logged inside, so the caller never waits on the
        // dialog.
        _ = PromptOnUiThreadAsync(taskId, projectId, fileId, fileName, taskTitle);
    }

    private async Task PromptOnUiThreadAsync(Guid taskId, Guid projectId, Guid fileId, string fileName, string taskTitle)
    {
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no WPF application, as during shutdown, the prompt is skipped silently.
            if (dispatcher == null)
            {
                return;
            }

            var confirm = await dispatcher.InvokeAsync(() =>
                _dialogService.ShowConfirmation(
                    $"Файл «{fileName}» часто открывается при работе над задачей «{taskTitle}».\n\nПрикрепить файл к задаче?",
                    "Прикрепить файл к задаче?"));

            // A null result, as when the dialog is closed, counts as a refusal.
            if (confirm != true)
            {
                return;
            }

            var ok = await _taskService.AttachFileToTaskAsync(taskId, fileId, "Attachment");
            if (!ok)
            {
                return;
            }

            var match = new BrameLor.Application.Tasks.Common.TaskFileMatchDto
            {
                TaskId = taskId,
                ProjectId = projectId,
                FileId = fileId,
                FileName = fileName,
                TaskTitle = taskTitle,
                AttachedAt = DateTime.UtcNow
            };
            // The cache is patched and listeners notified only after the server reports a
            // successful attach.
            _lookupCache.PatchTaskFileAttached(match);
            _fileChangeNotifier.NotifyLocalAttach(taskId, projectId, fileId, fileName, taskTitle);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ошибка диалога прикрепления файла к задаче {TaskId}", taskId);
        }
    }
}
