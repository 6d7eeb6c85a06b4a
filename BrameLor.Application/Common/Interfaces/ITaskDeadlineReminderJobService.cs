namespace BrameLor.Application.Common.Interfaces;

/// <summary>Фоновая рассылка напоминаний о дедлайнах (ручной запуск из админки + опционально Hangfire).</summary>
public interface ITaskDeadlineReminderJobService
{
    /// <summary>
    /// Runs one pass over reminders, whether it is started manually from admin or by Hangfire.
    /// </summary>
    Task ProcessRemindersAsync(CancellationToken cancellationToken = default);
}
