using BrameLor.Wpf.Services.Finance.Models;

namespace BrameLor.Wpf.Services.Finance;

/// <summary>
/// Project finances: summaries, plan against fact, planned payments and linked 1C contracts.
/// </summary>
public interface IFinanceService
{
    Task<IReadOnlyList<FinanceProjectSummaryModel>> GetProjectsSummaryAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the dateFrom to dateTo period is covered; the bounds are passed through as given.
    /// </summary>
    Task<ProjectPlanFactModel> GetPlanFactAsync(Guid projectId, DateTime dateFrom, DateTime dateTo, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProjectPlannedPaymentModel>> GetPlannedPaymentsAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task<ProjectPlannedPaymentModel> CreatePlannedPaymentAsync(Guid projectId, ProjectPlannedPaymentModel payment, CancellationToken cancellationToken = default);
    Task<ProjectPlannedPaymentModel> UpdatePlannedPaymentAsync(Guid projectId, ProjectPlannedPaymentModel payment, CancellationToken cancellationToken = default);
    Task DeletePlannedPaymentAsync(Guid projectId, Guid paymentId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no project id, unlike GetLinkedContractsAsync, which lists only the contracts linked
    /// to one project.
    /// </summary>
    Task<IReadOnlyList<OneCContractModel>> GetOneCContractsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OneCContractModel>> GetLinkedContractsAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task LinkContractAsync(Guid projectId, OneCContractModel contract, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlinking needs only the 1C contract id, while linking passes the whole contract model.
    /// </summary>
    Task UnlinkContractAsync(Guid projectId, string oneCContractId, CancellationToken cancellationToken = default);
}
