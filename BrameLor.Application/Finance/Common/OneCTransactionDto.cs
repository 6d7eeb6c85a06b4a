/*
 * One accounting line from 1C, bound to camelCase JSON names. The sync handler groups these lines
 * by document, account code, direction and contract, then sums Amount.
 */
using System.Text.Json.Serialization;

namespace BrameLor.Application.Finance.Common;

public sealed class OneCTransactionDto
{
    [JsonPropertyName("contractId")]
    public string ContractId { get; set; } = string.Empty;

    [JsonPropertyName("contractName")]
    public string ContractName { get; set; } = string.Empty;

    [JsonPropertyName("counterparty")]
    public string Counterparty { get; set; } = string.Empty;

    [JsonPropertyName("documentId")]
    public string DocumentId { get; set; } = string.Empty;

    [JsonPropertyName("documentNumber")]
    public string DocumentNumber { get; set; } = string.Empty;

    /// <summary>
    /// Kept as deserialized; the sync handler marks it UTC with SpecifyKind before storing.
    /// </summary>
    [JsonPropertyName("documentDate")]
    public DateTime DocumentDate { get; set; }

    [JsonPropertyName("direction")]
    public string Direction { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Defaults to RUB when absent; a blank value is also replaced by RUB when mapped to an entity.
    /// </summary>
    [JsonPropertyName("currency")]
    public string Currency { get; set; } = "RUB";

    [JsonPropertyName("accountCode")]
    public string AccountCode { get; set; } = string.Empty;
}
