// Stand-in replacing the Octodiff package, which is not served here.
using System.Text;

namespace Octodiff.Core;

/// <summary>
/// Writes a signature to a stream: the header and the block size, then per block its length, rolling
/// checksum and hash, then a zero length that ends the list. The stream is left open.
/// </summary>
public class SignatureWriter
{
    private readonly BinaryWriter _writer;

    public SignatureWriter(Stream signatureStream)
    {
        _writer = new BinaryWriter(signatureStream, Encoding.UTF8, leaveOpen: true);
    }

    public void WriteMetadata(int blockSize)
    {
        Format.WriteHeader(_writer, Format.SignatureMagic);
        _writer.Write(blockSize);
    }

    public void WriteBlock(int length, uint rollingChecksum, byte[] hash)
    {
        _writer.Write(length);
        _writer.Write(rollingChecksum);
        _writer.Write(hash);
    }

    public void Finish()
    {
        _writer.Write(0);
        _writer.Flush();
    }
}
