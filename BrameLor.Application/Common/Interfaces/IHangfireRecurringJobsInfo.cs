using BrameLor.Application.Admin.Common;

namespace BrameLor.Application.Common.Interfaces;

/// <summary>Читает регистрации регулярных Hangfire-задач (DashboardJobs → статус в админке).</summary>
public interface IHangfireRecurringJobsInfo
{
    /// <summary>
    /// Reports whether recurring-job registrations can be read at all, separately from the list
    /// itself.
    /// </summary>
    bool IsAvailable { get; }

    IReadOnlyList<HangfireRecurringJobInfoDto> GetRecurringJobs();
}
