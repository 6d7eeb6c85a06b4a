/*
 * Matches actual payments to planned ones in date order. Items whose Kind is "Fact" (ignoring
 * case) form a pool sorted by date, then id; plans are processed by planned date, and each one
 * draws from the pool in turn until it is covered. Whatever is left of a fact carries on to the
 * next plan. Each plan gets back its paid amount, paid ratio, status, overdue flag and the date of
 * the last fact it used.
 */
namespace BrameLor.Wpf.ViewModels.Reports;

public sealed record PlanFactAllocationResult(
    Guid PaymentId,
    DateTime PlannedDate,
    decimal PlannedAmount,
    decimal PaidAmount,
    double PaidRatio,
    string StatusName,
    bool IsOverdue,
    DateTime? LastFactDate,
    bool HasOverdueTail,
    string? Note);

/// <summary>
/// Распределяет фактические операции по плановым платежам (FIFO по пулу фактов).
/// </summary>
public static class PlanFactPaymentAllocator
{
    /// <summary>
    /// Amounts within one hundredth are treated as equal, both for coverage and for checking
    /// whether a fact is used up.
    /// </summary>
    private const decimal AmountTolerance = 0.01m;

    public static IReadOnlyList<PlanFactAllocationResult> Allocate(
        IReadOnlyList<BrameLor.Wpf.Services.Finance.Models.ProjectPlannedPaymentModel> plans,
        IReadOnlyList<BrameLor.Wpf.Services.Finance.Models.PlanFactItemModel> factItems,
        DateTime todayUtc)
    {
        // With no plans the result is empty and the facts are not read.
        if (plans.Count == 0)
        {
            return Array.Empty<PlanFactAllocationResult>();
        }

        var pool = factItems
            .Where(f => string.Equals(f.Kind, "Fact", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Date)
            .ThenBy(f => f.Id)
            .Select(f => (Date: f.Date.Date, Remaining: f.Amount))
            .ToList();

        var poolIndex = 0;
        // The remainder of the current fact survives across plans. For example, one fact of 150
        // and two plans of 100 give the first plan 100 and the second plan 50 before the next fact
        // is taken.
        var poolRemaining = 0m;
        DateTime? poolFactDate = null;

        var results = new List<PlanFactAllocationResult>(plans.Count);
        foreach (var plan in plans.OrderBy(p => p.PlannedDate))
        {
            var target = plan.Amount;
            var allocated = 0m;
            DateTime? lastFact = null;

            // Keeps drawing while the plan is more than one hundredth short of its amount.
            while (allocated + AmountTolerance < target)
            {
                if (poolRemaining <= AmountTolerance)
                {
                    if (poolIndex >= pool.Count)
                    {
                        // Once the pool is exhausted, this plan and every later one keep whatever
                        // they have already received.
                        break;
                    }

                    var next = pool[poolIndex++];
                    poolRemaining = next.Remaining;
                    poolFactDate = next.Date;
                }

                // Skips facts that are zero or negative, moving on to the next fact.
                if (poolRemaining <= AmountTolerance)
                {
                    continue;
                }

                // Takes the smaller of what the plan still needs and what remains of the fact.
                var take = Math.Min(target - allocated, poolRemaining);
                allocated += take;
                poolRemaining -= take;
                // Only facts that actually contributed set the last-fact date.
                lastFact = poolFactDate;
            }

            // The ratio is capped at 1, and a plan amount of zero or less gives 0.
            var ratio = target > 0 ? (double)Math.Min(1m, allocated / target) : 0;
            // A plan is overdue only if its date is strictly before today and it is still short of
            // its amount.
            var isOverdue = plan.PlannedDate.Date < todayUtc.Date && allocated + AmountTolerance < target;
            // The status is chosen in order: paid, overdue, partial, expected. For example, a plan
            // of 100 with 40 received and a past date is "Просрочен", not "Частично".
            var status = allocated + AmountTolerance >= target
                ? "Оплачен"
                : isOverdue
                    ? "Просрочен"
                    : allocated > AmountTolerance
                        ? "Частично"
                        : "Ожидается";

            results.Add(new PlanFactAllocationResult(
                plan.Id,
                plan.PlannedDate,
                target,
                allocated,
                ratio,
                status,
                isOverdue,
                lastFact,
                lastFact.HasValue && lastFact.Value.Date > plan.PlannedDate.Date && allocated > AmountTolerance,
                plan.Note));
        }

        return results;
    }
}
