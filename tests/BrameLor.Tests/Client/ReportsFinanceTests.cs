using BrameLor.Wpf.Services.Finance.Models;
using BrameLor.Wpf.ViewModels.Reports;

namespace BrameLor.Tests.Client;

public class ReportsFinanceTests
{
    /// <summary>
    /// A fixed today keeps the overdue checks independent of the clock: plans dated before 15 June
    /// are past.
    /// </summary>
    private static readonly DateTime Today = new(2026, 6, 15);

    private static ProjectPlannedPaymentModel Plan(int month, int day, decimal amount) =>
        new() { Id = Guid.NewGuid(), PlannedDate = new DateTime(2026, month, day), Amount = amount };

    private static PlanFactItemModel Fact(int month, int day, decimal amount, string kind = "Fact") =>
        new() { Id = Guid.NewGuid(), Kind = kind, Date = new DateTime(2026, month, day), Amount = amount };

    [Fact]
    public void The_plan_fact_timeline_pays_plans_oldest_first_splitting_a_fact_and_marks_an_unpaid_past_plan_overdue()
    {
        var first = Plan(3, 1, 100m);
        var second = Plan(4, 1, 200m);
        var third = Plan(5, 1, 300m);
        var future = Plan(9, 1, 50m);

        // Facts of 150 then 100 (the plan-kind item is not money): 100 to the first plan, 50 + 100 to the second.
        var results = PlanFactPaymentAllocator.Allocate(
            [future, third, second, first],
            [Fact(4, 20, 100m), Fact(2, 20, 150m), Fact(1, 1, 999m, "Plan")],
            Today);

        // Results come back in planned-date order, whatever order the plans were passed in.
        Assert.Equal([first.Id, second.Id, third.Id, future.Id], results.Select(r => r.PaymentId));
        Assert.Equal(("Оплачен", 100m, false), (results[0].StatusName, results[0].PaidAmount, results[0].IsOverdue));
        // 150 of 200 gives a ratio of 0.75. The plan is past its date and not fully paid, so it is
        // overdue.
        Assert.Equal(("Просрочен", 150m, 0.75, true), (results[1].StatusName, results[1].PaidAmount, results[1].PaidRatio, results[1].IsOverdue));
        // The second plan's last money came after its date: the bar gets its tail.
        Assert.True(results[1].HasOverdueTail);
        Assert.Equal(("Просрочен", 0m), (results[2].StatusName, results[2].PaidAmount));
        Assert.Equal(("Ожидается", false), (results[3].StatusName, results[3].IsOverdue));
    }

    [Fact]
    public void A_future_plan_paid_in_part_is_partial_and_no_plans_give_no_bars()
    {
        // 40 of 100 gives 0.4. The plan is dated after today, so a part payment is not overdue.
        var result = PlanFactPaymentAllocator.Allocate([Plan(7, 1, 100m)], [Fact(6, 1, 40m)], Today).Single();

        Assert.Equal(("Частично", 0.4, false), (result.StatusName, result.PaidRatio, result.IsOverdue));
        // Without plans the result is empty, even when there are facts.
        Assert.Empty(PlanFactPaymentAllocator.Allocate([], [Fact(6, 1, 40m)], Today));
    }
}
