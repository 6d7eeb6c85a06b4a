/*
 * Bundles a project id and a payment id into one value with record equality, so both can be passed
 * as a single parameter.
 */
namespace BrameLor.Wpf.ViewModels.Reports;

public sealed record PlanFactPaymentEditParameter(Guid ProjectId, Guid PaymentId);
