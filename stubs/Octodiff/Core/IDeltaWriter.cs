// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Core;

/// <summary>
/// Receives a delta as DeltaBuilder computes it: the hash of the file it rebuilds, then copies of
/// basis ranges and literal data in output order, then Finish.
/// </summary>
public interface IDeltaWriter
{
    void WriteMetadata(byte[] expectedHash);

    void WriteCopyCommand(long offset, long length);

    void WriteDataCommand(byte[] source, int offset, int count);

    void Finish();
}
