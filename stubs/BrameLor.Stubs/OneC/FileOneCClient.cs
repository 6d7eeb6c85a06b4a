// Stand-in for the 1C:Accounting server (its OData service), which cannot run here: contracts and
// posting lines come from a JSON data file (OneCIntegration:DataFile) instead.
using System.Text.Json;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Finance.Common;
using Microsoft.Extensions.Configuration;

namespace BrameLor.Stubs.OneC;

/// <summary>
/// Answers contracts and transactions from the data file, read on every call so edits apply at
/// once. Transactions are filtered by document date and contract; a line without a contract name
/// or counterparty takes them from its contract.
/// </summary>
public sealed class FileOneCClient : IOneCClient
{
    private readonly string _path;

    public FileOneCClient(IConfiguration configuration)
    {
        _path = Path.Combine(AppContext.BaseDirectory, configuration["OneCIntegration:DataFile"] ?? "Data/onec-data.json");
    }

    public Task<IReadOnlyList<OneCContractDto>> GetContractsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OneCContractDto>>(Read().Contracts);

    public Task<IReadOnlyList<OneCTransactionDto>> GetTransactionsAsync(
        DateTime from,
        DateTime to,
        string? contractId = null,
        CancellationToken cancellationToken = default)
    {
        var data = Read();
        var contracts = data.Contracts.GroupBy(c => c.ContractId).ToDictionary(g => g.Key, g => g.First());
        var lines = data.Transactions
            .Where(t => t.DocumentDate >= from && t.DocumentDate <= to)
            .Where(t => contractId == null || t.ContractId == contractId)
            .ToList();
        foreach (var line in lines.Where(l => contracts.ContainsKey(l.ContractId)))
        {
            if (string.IsNullOrEmpty(line.ContractName))
                line.ContractName = contracts[line.ContractId].ContractName;
            if (string.IsNullOrEmpty(line.Counterparty))
                line.Counterparty = contracts[line.ContractId].Counterparty;
        }
        return Task.FromResult<IReadOnlyList<OneCTransactionDto>>(lines);
    }

    private OneCData Read()
    {
        if (!File.Exists(_path))
            throw new OneCIntegrationException($"Файл данных 1С не найден: {_path}", isConfigurationError: true);
        return JsonSerializer.Deserialize<OneCData>(File.ReadAllText(_path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? new OneCData();
    }

    private sealed class OneCData
    {
        public List<OneCContractDto> Contracts { get; set; } = new();
        public List<OneCTransactionDto> Transactions { get; set; } = new();
    }
}
