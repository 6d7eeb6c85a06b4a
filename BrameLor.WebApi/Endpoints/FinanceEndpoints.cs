using BrameLor.Application.Finance.Commands.LinkContractToProject;
using BrameLor.Application.Finance.Commands.ProjectPlannedPayment;
using BrameLor.Application.Finance.Commands.SyncOneCFinance;
using BrameLor.Application.Finance.Commands.UnlinkContractFromProject;
using BrameLor.Application.Finance.Queries.GetOneCContracts;
using BrameLor.Application.Finance.Queries.GetProjectLinkedContracts;
using BrameLor.Application.Finance.Queries.GetProjectPlanFact;
using BrameLor.Application.Finance.Queries.GetProjectPlannedPayments;
using BrameLor.Application.Finance.Queries.GetProjectsFinanceSummary;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>Finance: 1C contracts and their links to projects, planned payments, plan/fact.</summary>
public static class FinanceEndpoints
{
    /// <summary>
    /// ContractId is required. The name and counterparty are optional and are passed as sent.
    /// </summary>
    public record LinkContractRequest(string ContractId, string? ContractName, string? Counterparty);

    /// <summary>
    /// Create and update both turn a missing currency into an empty string before the command sees
    /// it.
    /// </summary>
    public record PlannedPaymentRequest(DateTime PlannedDate, decimal Amount, string? Currency, string? Note);

    public static IEndpointRouteBuilder MapFinanceEndpoints(this IEndpointRouteBuilder app)
    {
        // All finance routes require a signed-in user but no particular role.
        var api = app.MapGroup("api/v1").RequireAuthorization();

        api.MapGet("finance/projects-summary", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectsFinanceSummaryQuery(), ct)));

        api.MapGet("onec/contracts", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetOneCContractsQuery(), ct)));

        // Pulls the look-back window of 1C transactions now, as the recurring job does.
        api.MapPost("onec/sync", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new SyncOneCFinanceCommand(), ct)));

        var project = api.MapGroup("projects/{projectId:guid}");

        project.MapGet("contracts/linked", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectLinkedContractsQuery { ProjectId = projectId }, ct)));

        project.MapPost("contracts/link", async (Guid projectId, LinkContractRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new LinkContractToProjectCommand
            {
                ProjectId = projectId,
                OneCContractId = request.ContractId,
                ContractName = request.ContractName,
                Counterparty = request.Counterparty
            }, ct);
            return Results.NoContent();
        });

        // The 1C contract id is a free string, not a guid, and is passed as sent.
        project.MapDelete("contracts/{oneCContractId}", async (Guid projectId, string oneCContractId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UnlinkContractFromProjectCommand { ProjectId = projectId, OneCContractId = oneCContractId }, ct);
            return Results.NoContent();
        });

        // dateFrom and dateTo are non-nullable query parameters. A request lacking either fails
        // binding with 400 before the query runs.
        project.MapGet("plan-fact", async (Guid projectId, DateTime dateFrom, DateTime dateTo, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectPlanFactQuery { ProjectId = projectId, DateFrom = dateFrom, DateTo = dateTo }, ct)));

        project.MapGet("planned-payments", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectPlannedPaymentsQuery { ProjectId = projectId }, ct)));

        // Create and update both answer with the command's result, while delete answers 204.
        project.MapPost("planned-payments", async (Guid projectId, PlannedPaymentRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new CreateProjectPlannedPaymentCommand
            {
                ProjectId = projectId,
                PlannedDate = request.PlannedDate,
                Amount = request.Amount,
                Currency = request.Currency ?? string.Empty,
                Note = request.Note
            }, ct)));

        project.MapPut("planned-payments/{paymentId:guid}", async (Guid projectId, Guid paymentId, PlannedPaymentRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new UpdateProjectPlannedPaymentCommand
            {
                ProjectId = projectId,
                PaymentId = paymentId,
                PlannedDate = request.PlannedDate,
                Amount = request.Amount,
                Currency = request.Currency ?? string.Empty,
                Note = request.Note
            }, ct)));

        // Both ids go to the command, so the payment is addressed within its project.
        project.MapDelete("planned-payments/{paymentId:guid}", async (Guid projectId, Guid paymentId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteProjectPlannedPaymentCommand { ProjectId = projectId, PaymentId = paymentId }, ct);
            return Results.NoContent();
        });

        return app;
    }
}
