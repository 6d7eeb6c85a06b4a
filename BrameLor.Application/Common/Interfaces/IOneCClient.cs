/*
 * Reads contracts and date-ranged transactions from the 1C accounting service as finance DTO
 * lists.
 */
using BrameLor.Application.Finance.Common;

namespace BrameLor.Application.Common.Interfaces;

/// <summary>Клиент OData 1С:Бухгалтерия (конфигурация заказчика). Kill-switch: OneC:PollingEnabled (см. B.md).</summary>
public interface IOneCClient
{
    Task<IReadOnlyList<OneCContractDto>> GetContractsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// From and to bound the period; contractId is an optional filter, null by default.
    /// </summary>
    Task<IReadOnlyList<OneCTransactionDto>> GetTransactionsAsync(
        DateTime from,
        DateTime to,
        string? contractId = null,
        CancellationToken cancellationToken = default);
}
