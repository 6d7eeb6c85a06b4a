/*
 * Overwrites the date, amount, currency and note of one planned payment in a project and returns
 * it as a DTO. Permission is checked for request.ProjectId before the payment is loaded, and the
 * payment must belong to that same project.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Commands.ProjectPlannedPayment;

public sealed class UpdateProjectPlannedPaymentCommandHandler : IRequestHandler<UpdateProjectPlannedPaymentCommand, BrameLor.Application.Finance.Common.ProjectPlannedPaymentDto>
{
    private readonly IApplicationDbContext _context;
    private readonly IProjectAuthorizationService _projectAuthorization;
    private readonly ICurrentUserService _currentUserService;

    public UpdateProjectPlannedPaymentCommandHandler(
        IApplicationDbContext context,
        IProjectAuthorizationService projectAuthorization,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _projectAuthorization = projectAuthorization;
        _currentUserService = currentUserService;
    }

    public async Task<BrameLor.Application.Finance.Common.ProjectPlannedPaymentDto> Handle(UpdateProjectPlannedPaymentCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId ?? throw new UnauthorizedAccessException();
        if (!await _projectAuthorization.HasPermissionAsync(userId, request.ProjectId, "Редактирование проектов", cancellationToken))
            throw new ForbiddenAccessException();

        // Matching on both ids turns a payment id from another project into NotFoundException, so
        // no edit happens outside the project that was checked.
        var entity = await _context.ProjectPlannedPayments
            .FirstOrDefaultAsync(p => p.Id == request.PaymentId && p.ProjectId == request.ProjectId, cancellationToken)
            ?? throw new NotFoundException(nameof(BrameLor.Domain.Entities.ProjectPlannedPayment), request.PaymentId);

        // SpecifyKind relabels the value without converting it, so 10:00 with Local kind is stored
        // as 10:00 Utc.
        entity.PlannedDate = DateTime.SpecifyKind(request.PlannedDate, DateTimeKind.Utc);
        entity.Amount = request.Amount;
        // Null, empty or whitespace-only input falls back to "RUB". Any other value is stored as
        // sent, without trimming.
        entity.Currency = string.IsNullOrWhiteSpace(request.Currency) ? "RUB" : request.Currency;
        entity.Note = request.Note;

        await _context.SaveChangesAsync(cancellationToken);
        // Reuses the create handler's Map so both commands return the same DTO shape.
        return CreateProjectPlannedPaymentCommandHandler.Map(entity);
    }
}
