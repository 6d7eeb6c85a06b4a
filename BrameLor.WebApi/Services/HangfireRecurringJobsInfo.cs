using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using Hangfire;
using Hangfire.Storage;

namespace BrameLor.WebApi.Services;

/// <summary>
/// The recurring jobs registered in Hangfire's storage (the server's database), with their
/// schedule, last and next run, last state and error, for the system dashboard.
/// </summary>
public class HangfireRecurringJobsInfo : IHangfireRecurringJobsInfo
{
    private readonly JobStorage _storage;

    public HangfireRecurringJobsInfo(JobStorage storage) => _storage = storage;

    public bool IsAvailable => true;

    public IReadOnlyList<HangfireRecurringJobInfoDto> GetRecurringJobs()
    {
        using var connection = _storage.GetConnection();
        return connection.GetRecurringJobs()
            .Select(j => new HangfireRecurringJobInfoDto(j.Id, j.Cron, j.LastExecution, j.NextExecution, j.LastJobState, j.Error))
            .ToList();
    }
}
