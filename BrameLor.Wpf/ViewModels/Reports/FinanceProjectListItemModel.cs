/*
 * Prepares one project row for the finance list: its income and expense as fractions of the
 * largest amount in the list for bar widths, plus rouble labels in Russian number format.
 */
using System.Globalization;
using BrameLor.Wpf.Services.Finance.Models;

namespace BrameLor.Wpf.ViewModels.Reports;

/// <summary>
/// Строка списка проектов для вкладки «Финансы»: нормированные полоски доходов/расходов
/// (максимум по списку = 100 %).
/// </summary>
public sealed class FinanceProjectListItemModel : ViewModelBase
{
    public FinanceProjectSummaryModel Summary { get; }
    public double ExpenseFraction { get; }
    public double IncomeFraction { get; }
    public string ExpenseLabel { get; }
    public string IncomeLabel { get; }

    /// <summary>
    /// Fractions of 0.001 or less, which is 0.1 % of the list maximum, draw no bar fill.
    /// </summary>
    public bool HasExpenseFill => ExpenseFraction > 0.001;
    public bool HasIncomeFill => IncomeFraction > 0.001;

    public FinanceProjectListItemModel(FinanceProjectSummaryModel summary, decimal maxAmountAcrossList)
    {
        Summary = summary;
        // A maximum of zero or less is replaced by 1 to avoid division by zero; otherwise an
        // expense of 50 000 against a maximum of 200 000 gives 0.25.
        var max = maxAmountAcrossList <= 0m ? 1m : maxAmountAcrossList;
        ExpenseFraction = (double)(summary.TotalExpense / max);
        IncomeFraction = (double)(summary.TotalIncome / max);
        ExpenseLabel = FormatMoney(summary.TotalExpense);
        IncomeLabel = FormatMoney(summary.TotalIncome);
    }

    /// <summary>
    /// N0 under ru-RU gives a grouped number with no decimals, followed by the rouble sign.
    /// </summary>
    private static string FormatMoney(decimal amount) =>
        string.Format(CultureInfo.GetCultureInfo("ru-RU"), "{0:N0} ₽", amount);
}
