/*
 * Builds a per-project finance summary for the caller. It picks the non-archived projects the user
 * may see, counts each project's linked contracts and totals its contract transactions by
 * direction. Callers holding either of the two named roles see every such project. Other callers
 * see only projects they belong to directly or through a user group. Projects are loaded first,
 * and their ids then scope the link-count and transaction queries, whose results are merged in
 * memory.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Finance.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Queries.GetProjectsFinanceSummary;

public sealed class GetProjectsFinanceSummaryQueryHandler
    : IRequestHandler<GetProjectsFinanceSummaryQuery, IReadOnlyList<FinanceProjectSummaryDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetProjectsFinanceSummaryQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<IReadOnlyList<FinanceProjectSummaryDto>> Handle(
        GetProjectsFinanceSummaryQuery request,
        CancellationToken cancellationToken)
    {
        // This is a no-tracking read, and archived projects are dropped here for every caller, so
        // each returned summary has IsArchived false.
        var projectsQuery = _context.Projects
            .AsNoTracking()
            .Where(p => !p.IsArchived);

        var currentUserId = _currentUserService.UserId;
        // One matching role is enough, and holding it skips the membership filter below.
        var hasGlobalAccess = SystemRoles.HasAnyRole(
            _currentUserService.UserRoles,
            "Админ",
            "Директор");

        // Users with neither listed role and no known user id see no projects.
        if (!hasGlobalAccess && !currentUserId.HasValue)
        {
            return [];
        }

        // These callers get the union of projects where they are a direct member and projects
        // granted to any group they belong to. The id queries stay IQueryable, so they become part
        // of the project query's SQL rather than being loaded first.
        if (!hasGlobalAccess && currentUserId.HasValue)
        {
            var userId = currentUserId.Value;
            var directIds = _context.ProjectMembers
                .Where(pm => pm.UserId == userId)
                .Select(pm => pm.ProjectId);

            var groupIds = _context.UserGroupMembers
                .Where(ugm => ugm.UserId == userId)
                .SelectMany(ugm => ugm.UserGroup.ProjectAccesses.Select(pa => pa.ProjectId));

            var accessibleIds = directIds.Union(groupIds);

            projectsQuery = projectsQuery.Where(p => accessibleIds.Contains(p.Id));
        }

        // Projects are ordered by name, and the result keeps that order because the final
        // projection walks this list.
        var projects = await projectsQuery
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Description,
                p.IsArchived,
                p.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // Returning early skips the link and transaction queries when there are no ids.
        if (projects.Count == 0)
        {
            return [];
        }

        // This id list is sent as a Contains filter to both later queries.
        var projectIds = projects.Select(p => p.Id).ToList();

        var linkCounts = await _context.ProjectContractLinks
            .AsNoTracking()
            .Where(l => projectIds.Contains(l.ProjectId))
            .GroupBy(l => l.ProjectId)
            .Select(g => new { ProjectId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Projects with no links are absent from this map, so the lookup at the end leaves their
        // count at 0.
        var linkCountMap = linkCounts.ToDictionary(x => x.ProjectId, x => x.Count);

        // Every project starts at zero income and expense, so projects without transactions still
        // appear with zero totals.
        var aggregates = projectIds.ToDictionary(
            id => id,
            _ => new { Income = decimal.Zero, Expense = decimal.Zero });

        // Each transaction is paired with every link to its contract, so a contract linked to two
        // listed projects adds its transactions to both. Only project id, direction and amount are
        // fetched, and the summing happens in memory below.
        var transactionAggregates = await _context.OneCContractTransactions
            .AsNoTracking()
            .Join(
                _context.ProjectContractLinks.AsNoTracking(),
                t => t.OneCContractId,
                l => l.OneCContractId,
                (t, l) => new { t, l })
            .Where(x => projectIds.Contains(x.l.ProjectId))
            .Select(x => new
            {
                ProjectId = x.l.ProjectId,
                x.t.Direction,
                x.t.Amount
            })
            .ToListAsync(cancellationToken);

        foreach (var row in transactionAggregates)
        {
            if (!aggregates.TryGetValue(row.ProjectId, out var current))
            {
                continue;
            }

            // Direction is matched ignoring case, and any other value is left out of both totals.
            // Example: rows Income 100, income 50, Expense 30 and a fourth row of 20 with another
            // direction give Income 150 and Expense 30.
            if (string.Equals(row.Direction, "Income", StringComparison.OrdinalIgnoreCase))
            {
                // Anonymous values are immutable, so a new copy with the updated total replaces
                // the dictionary entry.
                aggregates[row.ProjectId] = current with { Income = current.Income + row.Amount };
            }
            else if (string.Equals(row.Direction, "Expense", StringComparison.OrdinalIgnoreCase))
            {
                aggregates[row.ProjectId] = current with { Expense = current.Expense + row.Amount };
            }
        }

        return projects.Select(p =>
        {
            // The seeding above puts every listed project in the map, so this lookup always finds
            // an entry.
            aggregates.TryGetValue(p.Id, out var aggregate);
            linkCountMap.TryGetValue(p.Id, out var contractsCount);

            return new FinanceProjectSummaryDto
            {
                ProjectId = p.Id,
                ProjectName = p.Name,
                Description = p.Description,
                IsArchived = p.IsArchived,
                CreatedAt = p.CreatedAt,
                TotalIncome = aggregate.Income,
                TotalExpense = aggregate.Expense,
                LinkedContractsCount = contractsCount
            };
        }).ToList();
    }
}
