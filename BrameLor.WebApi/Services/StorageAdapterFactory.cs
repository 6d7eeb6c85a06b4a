using BrameLor.Application.VFS.Common.Interfaces;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Hands out the one storage the server has, the Storage:RootPath folder, for whatever type is asked:
/// a stored FileLocation may name a type this server has no adapter for, and falls back to it.
/// </summary>
public class StorageAdapterFactory : IStorageAdapterFactory
{
    private readonly IStorageAdapter _storage;

    public StorageAdapterFactory(IStorageAdapter storage) => _storage = storage;

    public IStorageAdapter CreateDefault() => _storage;

    public Task<IStorageAdapter> CreateDefaultAsync(CancellationToken cancellationToken = default) => Task.FromResult(_storage);

    public IStorageAdapter Create(string adapterType) => _storage;

    public Task<IStorageAdapter> CreateAsync(string adapterType, CancellationToken cancellationToken = default) => Task.FromResult(_storage);

    public IEnumerable<string> GetAvailableAdapterTypes() => [_storage.StorageType];

    public Task<bool> IsAdapterAvailableAsync(string adapterType, CancellationToken cancellationToken = default) =>
        Task.FromResult(string.Equals(adapterType, _storage.StorageType, StringComparison.OrdinalIgnoreCase));

    public IStorageAdapter CreateWithFallback(string primaryAdapterType, string fallbackAdapterType = "LocalServer") => _storage;
}
