/*
 * Returns every planned payment of one project, earliest planned date first, with no date range.
 * The user and "Просмотр проектов" permission checks run before any read. Entities are loaded
 * whole and mapped in memory by the static Map of the create command handler, so the output shape
 * follows that method. The project itself is never looked up, so an unknown id gives an empty list
 * rather than NotFoundException.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Finance.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Queries.GetProjectPlannedPayments;

public sealed class GetProjectPlannedPaymentsQuery : IRequest<IReadOnlyList<ProjectPlannedPaymentDto>>
{
    public Guid ProjectId { get; init; }
}

public sealed class GetProjectPlannedPaymentsQueryHandler
    : IRequestHandler<GetProjectPlannedPaymentsQuery, IReadOnlyList<ProjectPlannedPaymentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IProjectAuthorizationService _projectAuthorization;
    private readonly ICurrentUserService _currentUserService;

    public GetProjectPlannedPaymentsQueryHandler(
        IApplicationDbContext context,
        IProjectAuthorizationService projectAuthorization,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _projectAuthorization = projectAuthorization;
        _currentUserService = currentUserService;
    }

    public async Task<IReadOnlyList<ProjectPlannedPaymentDto>> Handle(
        GetProjectPlannedPaymentsQuery request,
        CancellationToken cancellationToken)
    {
        // A missing user id ends the call before the permission check, and a failed permission
        // check ends it before the query.
        var userId = _currentUserService.UserId ?? throw new UnauthorizedAccessException();
        var canView = await _projectAuthorization.HasPermissionAsync(
            userId, request.ProjectId, "Просмотр проектов", cancellationToken);
        if (!canView)
        {
            throw new ForbiddenAccessException();
        }

        // The ordering is done by the database, and the in-memory Select afterwards keeps that
        // order.
        var items = await _context.ProjectPlannedPayments
            .AsNoTracking()
            .Where(p => p.ProjectId == request.ProjectId)
            .OrderBy(p => p.PlannedDate)
            .ToListAsync(cancellationToken);

        // Переиспользуем Map из команды (там статический).
        return items.Select(BrameLor.Application.Finance.Commands.ProjectPlannedPayment
            .CreateProjectPlannedPaymentCommandHandler.Map).ToList();
    }
}
