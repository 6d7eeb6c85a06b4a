// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Core;

/// <summary>Hands a delta to DeltaApplier: the hash of the file it rebuilds, and its commands in order.</summary>
public interface IDeltaReader
{
    byte[] ExpectedHash { get; }

    /// <summary>Calls writeData for each literal and copy(offset, length) for each basis range, in order.</summary>
    void Apply(Action<byte[]> writeData, Action<long, long> copy);
}
