/*
 * Pulls accounting lines from 1C for a look-back window, merges lines that share the database's
 * unique key, and upserts them into OneCContractTransactions. Handle first checks the Enabled flag
 * and derives the window from SyncLookbackDays, clamped to at least one day. It then fetches
 * through IOneCClient and aggregates with AggregateTransactions. Next it loads stored rows for the
 * fetched document ids and either adds a new entity or overwrites the matching one. Everything is
 * saved in one call. Stored rows and incoming lines are matched on the same tuple of document id,
 * account code, direction and contract id. The result reports the raw fetched count, inserts,
 * updates and the sync time.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Finance.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BrameLor.Application.Finance.Commands.SyncOneCFinance;

public sealed class SyncOneCFinanceCommand : IRequest<SyncOneCFinanceResultDto>;

public sealed class SyncOneCFinanceCommandHandler(
    IApplicationDbContext context,
    IOneCClient oneCClient,
    IOptions<OneCIntegrationSettings> settings,
    ILogger<SyncOneCFinanceCommandHandler> logger)
    : IRequestHandler<SyncOneCFinanceCommand, SyncOneCFinanceResultDto>
{
    /// <summary>
    /// The integration settings are read once, when the handler is constructed.
    /// </summary>
    private readonly OneCIntegrationSettings _settings = settings.Value;

    public async Task<SyncOneCFinanceResultDto> Handle(
        SyncOneCFinanceCommand request,
        CancellationToken cancellationToken)
    {
        // When disabled, returns zero counts with only SyncedAt set, without calling 1C or
        // touching the database.
        if (!_settings.Enabled)
        {
            logger.LogInformation("Синхронизация 1С отключена (OneCIntegration:Enabled=false)");
            return new SyncOneCFinanceResultDto { SyncedAt = DateTime.UtcNow };
        }

        var toUtc = DateTime.UtcNow;
        // Math.Max keeps the window at least one day long: a SyncLookbackDays of 0 or -5 gives one
        // day, and the default 365 gives the year ending now.
        var fromUtc = toUtc.AddDays(-Math.Max(1, _settings.SyncLookbackDays));

        logger.LogInformation(
            "Синхронизация 1С: период {From:O} — {To:O}",
            fromUtc,
            toUtc);

        // No contractId is passed, so the only limit given to the client is the date window.
        var rawTransactions = await oneCClient.GetTransactionsAsync(
            fromUtc,
            toUtc,
            contractId: null,
            cancellationToken: cancellationToken);

        // 1С может вернуть несколько строк бухгалтерских регистров для одного документа одинаковой суммы
        // («ждём+исполняем», «исполняем+пополняем» и т.п.). В БД уникальный индекс по
        // (DocumentId, AccountCode, Direction, ContractId), поэтому строки агрегируем на стороне BrameLor:
        // одна запись = одно движение документа по (контрагент, счёт, направление).
        var aggregated = AggregateTransactions(rawTransactions);

        // Counts the lines folded into another line: 5 raw lines over 3 distinct keys gives 2
        // merged.
        var duplicatesMerged = rawTransactions.Count - aggregated.Count;
        if (duplicatesMerged > 0)
        {
            logger.LogInformation(
                "Синхронизация 1С: агрегировано {RawCount} строк 1С в {AggregatedCount} уникальных ключей (объединено {MergedLines} движений)",
                rawTransactions.Count,
                aggregated.Count,
                duplicatesMerged);
        }

        var inserted = 0;
        var updated = 0;
        var now = DateTime.UtcNow;

        // Grouping never drops lines, so an empty aggregate means 1C returned nothing; returning
        // here skips the database query.
        if (aggregated.Count == 0)
        {
            logger.LogInformation("Синхронизация 1С завершена: проводок нет");
            return new SyncOneCFinanceResultDto
            {
                FetchedCount = rawTransactions.Count,
                InsertedCount = 0,
                UpdatedCount = 0,
                SyncedAt = now
            };
        }

        // Stored rows are loaded by document id only, so rows with other account codes, directions
        // or contracts may come back; they simply stay unmatched.
        var documentIds = aggregated.Select(a => a.DocumentId).Distinct().ToList();

        var existing = await context.OneCContractTransactions
            .Where(t => documentIds.Contains(t.OneCDocumentId))
            .ToListAsync(cancellationToken);

        // ToDictionary throws on a repeated key, so this depends on stored keys being unique.
        var existingByKey = existing.ToDictionary(
            GetTransactionKey,
            e => e);

        foreach (var dto in aggregated)
        {
            // Built in the same field order as GetTransactionKey so lookups hit stored rows.
            var key = (dto.DocumentId, dto.AccountCode, dto.Direction, dto.ContractId);

            if (!existingByKey.TryGetValue(key, out var entity))
            {
                entity = MapToEntity(dto, now);
                context.OneCContractTransactions.Add(entity);
                // Registers the new entity under its key; aggregated keys are already distinct, so
                // each key is inserted at most once per run.
                existingByKey[key] = entity;
                inserted++;
            }
            else
            {
                // Counted as updated even when no field value actually changes.
                ApplyDtoToExisting(entity, dto, now);
                updated++;
            }
        }

        // All inserts and updates go to the database in this one call; cancellation before it
        // leaves the database untouched.
        await context.SaveChangesAsync(cancellationToken);

        logger.LogInformation(
            "Синхронизация 1С завершена: получено {Fetched}, уникальных ключей {Aggregated}, добавлено {Inserted}, обновлено {Updated}",
            rawTransactions.Count,
            aggregated.Count,
            inserted,
            updated);

        // FetchedCount is the raw 1C line count, so Inserted plus Updated can be lower when lines
        // were merged.
        return new SyncOneCFinanceResultDto
        {
            FetchedCount = rawTransactions.Count,
            InsertedCount = inserted,
            UpdatedCount = updated,
            SyncedAt = now
        };
    }

    /// <summary>
    /// Группирует строки 1С по ключу уникальности БД и суммирует сумму (дата/реквизиты берём из первой строки группы).
    /// </summary>
    internal static List<OneCTransactionDto> AggregateTransactions(
        IReadOnlyList<OneCTransactionDto> transactions)
    {
        // An empty input gives a new empty list.
        if (transactions.Count == 0)
            return new List<OneCTransactionDto>();

        // Example: lines for document D, account 60, direction X and contract C with amounts 100
        // and 50 become one line of 150 that carries the first line's date and number.
        return transactions
            .GroupBy(t => (t.DocumentId, t.AccountCode, t.Direction, t.ContractId))
            .Select(g =>
            {
                var first = g.First();
                return new OneCTransactionDto
                {
                    ContractId = first.ContractId,
                    ContractName = first.ContractName,
                    Counterparty = first.Counterparty,
                    DocumentId = first.DocumentId,
                    DocumentNumber = first.DocumentNumber,
                    DocumentDate = first.DocumentDate,
                    Direction = first.Direction,
                    AccountCode = first.AccountCode,
                    Currency = first.Currency,
                    Amount = g.Sum(x => x.Amount)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Key of a stored entity, matching the grouping tuple used for incoming lines.
    /// </summary>
    private static (string DocumentId, string AccountCode, string Direction, string ContractId)
        GetTransactionKey(OneCContractTransaction entity) =>
        (entity.OneCDocumentId, entity.AccountCode, entity.Direction, entity.OneCContractId);

    /// <summary>
    /// Each new row gets a fresh Guid. DocumentDate is marked UTC without shifting its clock value.
    /// A blank currency falls back to RUB.
    /// </summary>
    private static OneCContractTransaction MapToEntity(OneCTransactionDto dto, DateTime syncedAt) =>
        new()
        {
            Id = Guid.NewGuid(),
            OneCContractId = dto.ContractId,
            ContractName = dto.ContractName,
            Counterparty = dto.Counterparty,
            OneCDocumentId = dto.DocumentId,
            DocumentNumber = dto.DocumentNumber,
            DocumentDate = DateTime.SpecifyKind(dto.DocumentDate, DateTimeKind.Utc),
            Direction = dto.Direction,
            Amount = dto.Amount,
            Currency = string.IsNullOrWhiteSpace(dto.Currency) ? "RUB" : dto.Currency,
            AccountCode = dto.AccountCode,
            SyncedAt = syncedAt
        };

    /// <summary>
    /// Rewrites every field except Id, document id, account code and direction; the contract id is
    /// rewritten with the value it was matched on.
    /// </summary>
    private static void ApplyDtoToExisting(
        OneCContractTransaction existing,
        OneCTransactionDto dto,
        DateTime syncedAt)
    {
        existing.OneCContractId = dto.ContractId;
        existing.ContractName = dto.ContractName;
        existing.Counterparty = dto.Counterparty;
        existing.DocumentNumber = dto.DocumentNumber;
        existing.DocumentDate = DateTime.SpecifyKind(dto.DocumentDate, DateTimeKind.Utc);
        existing.Amount = dto.Amount;
        existing.Currency = string.IsNullOrWhiteSpace(dto.Currency) ? "RUB" : dto.Currency;
        existing.SyncedAt = syncedAt;
    }
}
