using BrameLor.Application.Finance.Commands.SyncOneCFinance;
using MediatR;

namespace BrameLor.WebApi.Services;

/// <summary>
/// The recurring 1C sync Hangfire runs every OneCIntegration:SyncIntervalMinutes; it sends
/// SyncOneCFinanceCommand, which needs no signed-in user.
/// </summary>
public class OneCFinanceSyncJob
{
    public const string JobId = "onec-finance-sync";

    private readonly ISender _sender;

    public OneCFinanceSyncJob(ISender sender) => _sender = sender;

    public Task RunAsync(CancellationToken cancellationToken) => _sender.Send(new SyncOneCFinanceCommand(), cancellationToken);

    /// <summary>Every n minutes below an hour, else every n/60 hours, at most daily.</summary>
    public static string Cron(int intervalMinutes) => intervalMinutes switch
    {
        < 60 => $"*/{Math.Max(1, intervalMinutes)} * * * *",
        < 24 * 60 => $"0 */{intervalMinutes / 60} * * *",
        _ => "0 0 * * *"
    };
}
