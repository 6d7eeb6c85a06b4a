using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Finance.Common;
using BrameLor.Domain.Entities.Finance;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Queries.GetProjectsFinanceSummary;

/// <summary>
/// Запрос на получение сводки по всем активным проектам.
/// Возвращает основные финансовые показатели для табличного отображения.
/// </summary>
public sealed class GetProjectsFinanceSummaryQuery : IRequest<IReadOnlyList<FinanceProjectSummaryDto>>
{
}
