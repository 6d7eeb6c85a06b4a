// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Core;

/// <summary>Receives a signature as SignatureBuilder computes it, block by block.</summary>
public interface ISignatureWriter
{
    void WriteMetadata(int blockSize);

    void WriteBlock(int length, uint rollingChecksum, byte[] hash);

    void Finish();
}
