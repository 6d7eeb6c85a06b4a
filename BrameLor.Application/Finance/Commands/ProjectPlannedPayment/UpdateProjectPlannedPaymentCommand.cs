/*
 * A MediatR request to change one planned payment of a project, answered with the resulting
 * payment DTO.
 */
using BrameLor.Application.Finance.Common;
using MediatR;

namespace BrameLor.Application.Finance.Commands.ProjectPlannedPayment;

public sealed class UpdateProjectPlannedPaymentCommand : IRequest<ProjectPlannedPaymentDto>
{
    public Guid ProjectId { get; init; }
    public Guid PaymentId { get; init; }
    public DateTime PlannedDate { get; init; }
    public decimal Amount { get; init; }
    /// <summary>
    /// Stays "RUB" unless the sender sets another currency.
    /// </summary>
    public string Currency { get; init; } = "RUB";
    public string? Note { get; init; }
}
