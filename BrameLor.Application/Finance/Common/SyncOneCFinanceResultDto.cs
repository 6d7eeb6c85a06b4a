/*
 * Counts from one 1C sync run: raw lines fetched, rows inserted and rows updated.
 */
namespace BrameLor.Application.Finance.Common;

public sealed class SyncOneCFinanceResultDto
{
    public int FetchedCount { get; set; }
    public int InsertedCount { get; set; }
    public int UpdatedCount { get; set; }
    public DateTime SyncedAt { get; set; }
}
