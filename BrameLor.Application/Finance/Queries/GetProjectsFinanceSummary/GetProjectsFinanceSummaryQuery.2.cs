/*
 * Declares a MediatR request with no parameters that returns per-project finance summaries.
 */
using BrameLor.Application.Finance.Common;
using MediatR;

namespace BrameLor.Application.Finance.Queries.GetProjectsFinanceSummary;

public sealed record GetProjectsFinanceSummaryQuery : IRequest<IReadOnlyList<FinanceProjectSummaryDto>>;
