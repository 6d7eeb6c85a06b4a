/*
 * Maps the finance and OneC contract HTTP endpoints to the WPF model classes. Requests use
 * relative paths, so the injected HttpClient needs a BaseAddress to resolve them.
 * Application-layer DTOs are read from JSON and copied field by field into the Models types, with
 * list reads treating a null body as an empty list. Writes send small anonymous JSON bodies.
 * Non-success statuses surface as HttpRequestException, and only the OneC contract list goes
 * through EnsureApiSuccessAsync, which puts the server's error text into the exception message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services.Finance;
using BrameLor.Wpf.Services.Finance.Models;
using DtoContract = BrameLor.Application.Finance.Common.OneCContractDto;
using DtoPlanFact = BrameLor.Application.Finance.Common.ProjectPlanFactDto;
using DtoPayment = BrameLor.Application.Finance.Common.ProjectPlannedPaymentDto;
using DtoProject = BrameLor.Application.Finance.Common.FinanceProjectSummaryDto;

namespace BrameLor.Wpf.Services.Finance;

public sealed class FinanceService : IFinanceService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<FinanceService> _logger;

    public FinanceService(HttpClient httpClient, ILogger<FinanceService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyList<FinanceProjectSummaryModel>> GetProjectsSummaryAsync(CancellationToken cancellationToken = default)
    {
        // GetFromJsonAsync throws HttpRequestException on a non-success status before reading any
        // body; a JSON null body yields an empty list.
        var dtos = await _httpClient.GetFromJsonAsync<List<DtoProject>>("api/v1/finance/projects-summary", cancellationToken)
                   ?? new List<DtoProject>();
        return dtos.Select(d => new FinanceProjectSummaryModel
        {
            ProjectId = d.ProjectId,
            ProjectName = d.ProjectName,
            Description = d.Description,
            IsArchived = d.IsArchived,
            CreatedAt = d.CreatedAt,
            TotalIncome = d.TotalIncome,
            TotalExpense = d.TotalExpense,
            LinkedContractsCount = d.LinkedContractsCount
        }).ToList();
    }

    public async Task<IReadOnlyList<OneCContractModel>> GetOneCContractsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync("api/v1/onec/contracts", cancellationToken);
        // Uses EnsureApiSuccessAsync instead of EnsureSuccessStatusCode, so the exception carries
        // the server's error text rather than only the status.
        await EnsureApiSuccessAsync(response, cancellationToken);
        var dtos = await response.Content.ReadFromJsonAsync<List<DtoContract>>(cancellationToken) ?? new List<DtoContract>();
        return MapContracts(dtos);
    }

    public async Task<IReadOnlyList<OneCContractModel>> GetLinkedContractsAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        var dtos = await _httpClient.GetFromJsonAsync<List<DtoContract>>(
                $"api/v1/projects/{projectId}/contracts/linked",
                cancellationToken)
            ?? new List<DtoContract>();
        return MapContracts(dtos);
    }

    /// <summary>
    /// Sends only the contract's id, name and counterparty; the project comes from the path.
    /// </summary>
    public async Task LinkContractAsync(Guid projectId, OneCContractModel contract, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync(
            $"api/v1/projects/{projectId}/contracts/link",
            new { contractId = contract.ContractId, contractName = contract.ContractName, counterparty = contract.Counterparty },
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task UnlinkContractAsync(Guid projectId, string oneCContractId, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.DeleteAsync(
            $"api/v1/projects/{projectId}/contracts/{Uri.EscapeDataString(oneCContractId)}",
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<ProjectPlanFactModel> GetPlanFactAsync(Guid projectId, DateTime dateFrom, DateTime dateTo, CancellationToken cancellationToken = default)
    {
        // Dates are cut to yyyy-MM-dd, which drops the time of day. For example, a range from one
        // morning to that same evening is sent as the same day twice.
        var path = $"api/v1/projects/{projectId}/plan-fact?dateFrom={dateFrom:yyyy-MM-dd}&dateTo={dateTo:yyyy-MM-dd}";
        // A null body falls back to a new DtoPlanFact instead of failing here.
        var dto = await _httpClient.GetFromJsonAsync<DtoPlanFact>(path, cancellationToken) ?? new DtoPlanFact();
        return new ProjectPlanFactModel
        {
            ProjectId = dto.ProjectId,
            ProjectName = dto.ProjectName,
            Items = dto.Items.Select(i => new PlanFactItemModel
            {
                Kind = i.Kind,
                Id = i.Id,
                Date = i.Date,
                Amount = i.Amount,
                Currency = i.Currency,
                Label = i.Label
            }).ToList()
        };
    }

    public async Task<IReadOnlyList<ProjectPlannedPaymentModel>> GetPlannedPaymentsAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        var dtos = await _httpClient.GetFromJsonAsync<List<DtoPayment>>(
                $"api/v1/projects/{projectId}/planned-payments",
                cancellationToken)
            ?? new List<DtoPayment>();
        return dtos.Select(MapPayment).ToList();
    }

    /// <summary>
    /// The payment's Id and ProjectId are not sent. The returned model is built from the server's
    /// reply, so it carries the Id found there.
    /// </summary>
    public async Task<ProjectPlannedPaymentModel> CreatePlannedPaymentAsync(Guid projectId, ProjectPlannedPaymentModel payment, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync(
            $"api/v1/projects/{projectId}/planned-payments",
            new { plannedDate = payment.PlannedDate, amount = payment.Amount, currency = payment.Currency, note = payment.Note },
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var dto = await response.Content.ReadFromJsonAsync<DtoPayment>(cancellationToken);
        return MapPayment(dto!);
    }

    public async Task<ProjectPlannedPaymentModel> UpdatePlannedPaymentAsync(Guid projectId, ProjectPlannedPaymentModel payment, CancellationToken cancellationToken = default)
    {
        // The payment is identified by the Id in the path; the body carries only the same four
        // editable fields as on create.
        var response = await _httpClient.PutAsJsonAsync(
            $"api/v1/projects/{projectId}/planned-payments/{payment.Id}",
            new { plannedDate = payment.PlannedDate, amount = payment.Amount, currency = payment.Currency, note = payment.Note },
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var dto = await response.Content.ReadFromJsonAsync<DtoPayment>(cancellationToken);
        return MapPayment(dto!);
    }

    public async Task DeletePlannedPaymentAsync(Guid projectId, Guid paymentId, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.DeleteAsync(
            $"api/v1/projects/{projectId}/planned-payments/{paymentId}",
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Shared by both contract lists, so available and linked contracts map identically.
    /// </summary>
    private static List<OneCContractModel> MapContracts(IEnumerable<DtoContract> dtos) =>
        dtos.Select(d => new OneCContractModel
        {
            ContractId = d.ContractId,
            ContractName = d.ContractName,
            Counterparty = d.Counterparty
        }).ToList();

    private static ProjectPlannedPaymentModel MapPayment(DtoPayment d) => new()
    {
        Id = d.Id,
        ProjectId = d.ProjectId,
        PlannedDate = d.PlannedDate,
        Amount = d.Amount,
        Currency = d.Currency,
        Note = d.Note
    };

    /// <summary>
    /// Turns a failed response into an HttpRequestException that carries the status code and
    /// prefers the server's own message. For example, status 502 with body {"error":"timeout"}
    /// throws with message timeout. An empty body fails JSON parsing, that JsonException is
    /// swallowed, and the message falls back to ReasonPhrase.
    /// </summary>
    private static async Task EnsureApiSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
                throw new HttpRequestException(err.GetString() ?? body, null, response.StatusCode);
        }
        catch (JsonException)
        {
            /* тело с ошибкой нестандартное */
        }

        // Reached when the body is not JSON or has no error property; an empty or whitespace-only
        // body uses the status reason phrase instead.
        throw new HttpRequestException(string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body, null, response.StatusCode);
    }
}
