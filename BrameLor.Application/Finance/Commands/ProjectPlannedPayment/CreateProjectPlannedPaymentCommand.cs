/*
 * Creates a planned payment for a project through MediatR. The handler first requires a signed-in
 * user, then checks a project permission, then confirms the project exists. Only after those
 * checks does it insert a new row, save it, and return it as a DTO. Map copies every entity field
 * into the DTO, and because it is internal static it needs no handler instance.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Finance.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Commands.ProjectPlannedPayment;

public sealed class CreateProjectPlannedPaymentCommand : IRequest<ProjectPlannedPaymentDto>
{
    public Guid ProjectId { get; init; }
    public DateTime PlannedDate { get; init; }
    public decimal Amount { get; init; }
    /// <summary>
    /// Default used when the caller omits the currency; the handler also falls back to "RUB" when
    /// the value is null or blank, so "  " becomes "RUB".
    /// </summary>
    public string Currency { get; init; } = "RUB";
    public string? Note { get; init; }
}

public sealed class CreateProjectPlannedPaymentCommandHandler(
    IApplicationDbContext context,
    IProjectAuthorizationService projectAuthorization,
    ICurrentUserService currentUserService)
    : IRequestHandler<CreateProjectPlannedPaymentCommand, ProjectPlannedPaymentDto>
{
    public async Task<ProjectPlannedPaymentDto> Handle(
        CreateProjectPlannedPaymentCommand request,
        CancellationToken cancellationToken)
    {
        // A missing user id throws UnauthorizedAccessException before any permission or database
        // work.
        var userId = currentUserService.UserId ?? throw new UnauthorizedAccessException();

        // Permission is checked before existence, so an unpermitted user gets
        // ForbiddenAccessException even for a project id that does not exist.
        if (!await projectAuthorization.HasPermissionAsync(
                userId,
                request.ProjectId,
                "Редактирование проектов",
                cancellationToken))
            throw new ForbiddenAccessException();

        var projectExists = await context.Projects
            .AnyAsync(p => p.Id == request.ProjectId, cancellationToken);

        if (!projectExists)
            throw new NotFoundException(nameof(Domain.Entities.Project), request.ProjectId);

        var entity = new Domain.Entities.ProjectPlannedPayment
        {
            Id = Guid.NewGuid(),
            ProjectId = request.ProjectId,
            PlannedDate = DateTime.SpecifyKind(request.PlannedDate, DateTimeKind.Utc),
            Amount = request.Amount,
            Currency = string.IsNullOrWhiteSpace(request.Currency) ? "RUB" : request.Currency,
            Note = request.Note,
            CreatedByUserId = userId,
            CreatedAt = DateTime.UtcNow
        };

        context.ProjectPlannedPayments.Add(entity);
        // Id and CreatedAt are set in code before saving, so the returned DTO needs no values
        // generated by the database.
        await context.SaveChangesAsync(cancellationToken);

        return Map(entity);
    }

    internal static ProjectPlannedPaymentDto Map(Domain.Entities.ProjectPlannedPayment e) =>
        new()
        {
            Id = e.Id,
            ProjectId = e.ProjectId,
            PlannedDate = e.PlannedDate,
            Amount = e.Amount,
            Currency = e.Currency,
            Note = e.Note,
            CreatedByUserId = e.CreatedByUserId,
            CreatedAt = e.CreatedAt
        };
}
