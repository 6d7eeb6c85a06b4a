/*
 * Deletes one planned payment of a project after the same user and permission checks used when
 * creating payments. The lookup must match both the payment id and the project id. A payment that
 * is not found is not an error, so repeating the delete simply returns Unit.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Commands.ProjectPlannedPayment;

public sealed class DeleteProjectPlannedPaymentCommand : IRequest<Unit>
{
    public Guid ProjectId { get; init; }
    public Guid PaymentId { get; init; }
}

public sealed class DeleteProjectPlannedPaymentCommandHandler(
    IApplicationDbContext context,
    IProjectAuthorizationService projectAuthorization,
    ICurrentUserService currentUserService)
    : IRequestHandler<DeleteProjectPlannedPaymentCommand, Unit>
{
    public async Task<Unit> Handle(DeleteProjectPlannedPaymentCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUserService.UserId ?? throw new UnauthorizedAccessException();

        if (!await projectAuthorization.HasPermissionAsync(
                userId,
                request.ProjectId,
                "Редактирование проектов",
                cancellationToken))
            throw new ForbiddenAccessException();

        // Filtering on ProjectId as well ties the delete to the project whose permission was
        // verified; a payment id from another project finds nothing.
        var entity = await context.ProjectPlannedPayments
            .FirstOrDefaultAsync(
                p => p.Id == request.PaymentId && p.ProjectId == request.ProjectId,
                cancellationToken);

        // Returns without saving, so a second delete of the same payment succeeds silently.
        if (entity is null)
            return Unit.Value;

        context.ProjectPlannedPayments.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
