/*
 * Wraps the 1C transactions response, listing lines under items.
 */
using System.Text.Json.Serialization;

namespace BrameLor.Application.Finance.Common;

public sealed class OneCTransactionsResponseDto
{
    [JsonPropertyName("items")]
    public List<OneCTransactionDto> Items { get; set; } = new();
}
