/*
 * A 1C contract bound to the JSON fields contractId, contractName and counterparty; absent fields
 * stay empty strings.
 */
using System.Text.Json.Serialization;

namespace BrameLor.Application.Finance.Common;

public sealed class OneCContractDto
{
    [JsonPropertyName("contractId")]
    public string ContractId { get; set; } = string.Empty;

    [JsonPropertyName("contractName")]
    public string ContractName { get; set; } = string.Empty;

    [JsonPropertyName("counterparty")]
    public string Counterparty { get; set; } = string.Empty;
}
