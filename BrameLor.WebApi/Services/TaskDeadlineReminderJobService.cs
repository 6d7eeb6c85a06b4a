using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Events.TaskManagement;
using MediatR;
using Microsoft.EntityFrameworkCore;
using static BrameLor.Application.Tasks.Common.TaskDeadlineReminderHelper;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Deadline reminders (TaskDeadlineReminderHelper, in the server's time zone). A task that is not
/// completed or rejected, with a deadline from yesterday to three days ahead, gets today's kind of
/// reminder for each of its people: the assignees whose part is not done, the auditors and the
/// creator. Each is sent once: a TaskDeadlineReminderLogs row with the idempotency key (task, user,
/// kind, deadline date) is taken first, then DeadlineApproachingEvent is published for that user;
/// a failed send gives the row back so that a later run tries again. Rows are kept two days.
/// Hangfire runs <see cref="ProcessScanSlotAsync"/> at the scan slots, where a task is reminded in
/// the slot of its preferred hour (its creation hour within working hours); an administrator's
/// <see cref="ProcessRemindersAsync"/> sends every reminder due today at once.
/// </summary>
public class TaskDeadlineReminderJobService : ITaskDeadlineReminderJobService
{
    public const string JobId = "task-deadline-reminders";

    public static readonly string Cron = $"0 {string.Join(',', ScanSlotHours)} * * *";

    private readonly IApplicationDbContext _context;
    private readonly IPublisher _publisher;
    private readonly TimeProvider _clock;
    private readonly ILogger<TaskDeadlineReminderJobService> _logger;

    public TaskDeadlineReminderJobService(IApplicationDbContext context, IPublisher publisher, TimeProvider clock, ILogger<TaskDeadlineReminderJobService> logger)
    {
        _context = context;
        _publisher = publisher;
        _clock = clock;
        _logger = logger;
    }

    public Task ProcessRemindersAsync(CancellationToken cancellationToken = default) => ProcessAsync(null, cancellationToken);

    public Task ProcessScanSlotAsync(CancellationToken cancellationToken)
    {
        var nowLocal = _clock.GetLocalNow().DateTime;
        if (ShouldDeferToMorning(nowLocal))
        {
            _logger.LogInformation("Напоминания о дедлайнах: вне рабочих часов, перенос на утренний слот");
            return Task.CompletedTask;
        }
        return ProcessAsync(GetCurrentScanSlotStart(nowLocal), cancellationToken);
    }

    private async Task ProcessAsync(int? scanSlot, CancellationToken cancellationToken)
    {
        var timeZone = _clock.LocalTimeZone;
        var nowUtc = _clock.GetUtcNow().UtcDateTime;
        var today = DateOnly.FromDateTime(ToTimeZone(nowUtc, timeZone));

        var cutoff = GetReminderLogRetentionCutoffUtc(nowUtc);
        await _context.TaskDeadlineReminderLogs.Where(l => l.SentAt < cutoff).ExecuteDeleteAsync(cancellationToken);

        var finishedStatusIds = (await _context.TaskStatuses.AsNoTracking().ToListAsync(cancellationToken))
            .Where(s => TaskStatusNames.TerminalStatuses.Contains(s.Name)).Select(s => s.Id).ToList();
        var (fromUtc, toUtc) = GetScanDeadlineUtcRange(today, timeZone);
        var tasks = await _context.Tasks.AsNoTracking()
            .Where(t => t.DeadlineAt >= fromUtc && t.DeadlineAt < toUtc && !finishedStatusIds.Contains(t.StatusId))
            .Select(t => new
            {
                t.Id,
                t.Title,
                DeadlineAt = t.DeadlineAt!.Value,
                t.CreatedAt,
                t.CreatedById,
                t.AssigneeId,
                Assignees = t.Assignees.Select(a => new { a.UserId, Done = a.CompletedAt != null }).ToList(),
                Auditors = t.Auditors.Select(a => a.UserId).ToList()
            })
            .ToListAsync(cancellationToken);

        var sent = 0;
        foreach (var task in tasks)
        {
            var deadlineDate = ToLocalDeadlineDate(task.DeadlineAt, timeZone);
            if (ResolveReminderKind(deadlineDate, today) is not { } kind)
                continue;
            if (scanSlot.HasValue && !IsPreferredHourInScanSlot(ClampPreferredNotifyHour(task.CreatedAt, timeZone), scanSlot.Value))
                continue;

            var recipients = task.Assignees.Where(a => !a.Done).Select(a => a.UserId).ToHashSet();
            if (task.AssigneeId is { } legacyAssigneeId && task.Assignees.All(a => a.UserId != legacyAssigneeId))
                recipients.Add(legacyAssigneeId);
            recipients.UnionWith(task.Auditors);
            recipients.Add(task.CreatedById);

            foreach (var userId in recipients)
            {
                var log = new TaskDeadlineReminderLog
                {
                    Id = Guid.NewGuid(),
                    TaskId = task.Id,
                    UserId = userId,
                    Kind = kind,
                    IdempotencyKey = BuildIdempotencyKey(task.Id, userId, kind, deadlineDate),
                    SentAt = nowUtc
                };
                if (!await TryReserveAsync(log, cancellationToken))
                    continue;

                try
                {
                    await _publisher.Publish(new DeadlineApproachingEvent
                    {
                        TaskId = task.Id,
                        RecipientUserIds = [userId],
                        TaskTitle = task.Title,
                        Deadline = task.DeadlineAt,
                        Kind = kind
                    }, cancellationToken);
                    sent++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Напоминание о дедлайне задачи {TaskId} пользователю {UserId} не отправлено", task.Id, userId);
                    _context.TaskDeadlineReminderLogs.Remove(log);
                    await _context.SaveChangesAsync(CancellationToken.None);
                }
            }
        }

        _logger.LogInformation("Напоминания о дедлайнах: отправлено {Sent} (слот {Slot})", sent, scanSlot?.ToString() ?? "все");
    }

    /// <summary>Takes the reminder's key; false when a run before (or beside) this one already took it.</summary>
    private async Task<bool> TryReserveAsync(TaskDeadlineReminderLog log, CancellationToken cancellationToken)
    {
        if (await _context.TaskDeadlineReminderLogs.AnyAsync(l => l.IdempotencyKey == log.IdempotencyKey, cancellationToken))
            return false;
        _context.TaskDeadlineReminderLogs.Add(log);
        try
        {
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (DbUpdateException)
        {
            _context.TaskDeadlineReminderLogs.Remove(log);
            return false;
        }
    }
}
