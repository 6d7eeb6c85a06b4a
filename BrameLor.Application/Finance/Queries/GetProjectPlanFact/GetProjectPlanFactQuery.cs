/*
 * Builds one date-ordered list for a project that mixes its planned payments with the incoming
 * transactions of the 1C contracts linked to it, along with the project's id and name. The handler
 * checks the current user and the "Просмотр проектов" permission first, then looks up the project,
 * then widens the requested range to whole days. Plans are read directly by project, while facts
 * go through the project's contract links. The two lists are joined and sorted in memory, and each
 * item carries a "Plan" or "Fact" marker.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Finance.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Queries.GetProjectPlanFact;

public sealed class GetProjectPlanFactQuery : IRequest<ProjectPlanFactDto>
{
    public Guid ProjectId { get; init; }

    /// <summary>
    /// Диапазон дат, в рамках которого формируется склейка. DateFrom включительно,
    /// DateTo включительно как date (если время не указано, это конец дня).
    /// </summary>
    public DateTime DateFrom { get; init; }
    /// <summary>
    /// Only the date part of DateTo is kept, so any time of day in it is ignored.
    /// </summary>
    public DateTime DateTo { get; init; }
}

public sealed class GetProjectPlanFactQueryHandler
    : IRequestHandler<GetProjectPlanFactQuery, ProjectPlanFactDto>
{
    private readonly IApplicationDbContext _context;
    private readonly IProjectAuthorizationService _projectAuthorization;
    private readonly ICurrentUserService _currentUserService;

    public GetProjectPlanFactQueryHandler(
        IApplicationDbContext context,
        IProjectAuthorizationService projectAuthorization,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _projectAuthorization = projectAuthorization;
        _currentUserService = currentUserService;
    }

    public async Task<ProjectPlanFactDto> Handle(
        GetProjectPlanFactQuery request,
        CancellationToken cancellationToken)
    {
        // With no user id the handler throws before touching the database. Because the permission
        // check runs before the project lookup, a caller without the permission gets
        // ForbiddenAccessException even for an id that matches no project.
        var userId = _currentUserService.UserId ?? throw new UnauthorizedAccessException();
        var canView = await _projectAuthorization.HasPermissionAsync(
            userId, request.ProjectId, "Просмотр проектов", cancellationToken);
        if (!canView)
        {
            throw new ForbiddenAccessException();
        }

        // Only Id and Name are projected. A missing project becomes NotFoundException rather than
        // an empty result.
        var project = await _context.Projects
            .AsNoTracking()
            .Where(p => p.Id == request.ProjectId)
            .Select(p => new { p.Id, p.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project", request.ProjectId);

        // SpecifyKind relabels the value as Utc without converting it, so the clock digits stay as
        // given. Example: a DateTo at 15:30 becomes 23:59:59.9999999 of that same day, and both
        // bounds are used inclusively.
        var from = DateTime.SpecifyKind(request.DateFrom.Date, DateTimeKind.Utc);
        var to = DateTime.SpecifyKind(
            request.DateTo.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc);

        // Planned payments use the same inclusive bounds on PlannedDate. The note becomes the item
        // label.
        var plans = await _context.ProjectPlannedPayments
            .AsNoTracking()
            .Where(p => p.ProjectId == request.ProjectId
                        && p.PlannedDate >= from
                        && p.PlannedDate <= to)
            .Select(p => new PlanFactItemDto
            {
                Kind = "Plan",
                Id = p.Id,
                Date = p.PlannedDate,
                Amount = p.Amount,
                Currency = p.Currency,
                Label = p.Note
            })
            .ToListAsync(cancellationToken);

        // Список 1С-договоров, привязанных к проекту.
        var contractIds = await _context.ProjectContractLinks
            .AsNoTracking()
            .Where(l => l.ProjectId == request.ProjectId)
            .Select(l => l.OneCContractId)
            .ToListAsync(cancellationToken);

        // When the project has no linked contracts the transaction query is skipped and facts
        // stays empty.
        var facts = new List<PlanFactItemDto>();
        if (contractIds.Count > 0)
        {
            // Only transactions with Direction "Income" count as facts, and their document number
            // becomes the label. The in-memory contractIds list is turned into a set test inside
            // the query.
            facts = await _context.OneCContractTransactions
                .AsNoTracking()
                .Where(t => contractIds.Contains(t.OneCContractId)
                            && t.Direction == "Income"
                            && t.DocumentDate >= from
                            && t.DocumentDate <= to)
                .Select(t => new PlanFactItemDto
                {
                    Kind = "Fact",
                    Id = t.Id,
                    Date = t.DocumentDate,
                    Amount = t.Amount,
                    Currency = t.Currency,
                    Label = t.DocumentNumber
                })
                .ToListAsync(cancellationToken);
        }

        // Склеиваем и сортируем по дате по возрастанию.
        var combined = plans
            .Concat(facts)
            .OrderBy(i => i.Date)
            .ToList();

        // Items holds plans and facts in one ascending date order. When dates tie, the stable
        // OrderBy keeps plans ahead of facts.
        return new ProjectPlanFactDto
        {
            ProjectId = project.Id,
            ProjectName = project.Name,
            Items = combined
        };
    }
}
