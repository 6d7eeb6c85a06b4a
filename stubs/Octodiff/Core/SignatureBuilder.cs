// Stand-in replacing the Octodiff package, which is not served here.
using System.Security.Cryptography;

namespace Octodiff.Core;

/// <summary>Cuts the basis file, from its current position, into fixed-size blocks and writes their checksums.</summary>
public class SignatureBuilder
{
    public void Build(Stream basisFileStream, SignatureWriter signatureWriter)
    {
        signatureWriter.WriteMetadata(Format.BlockSize);
        var buffer = new byte[Format.BlockSize];
        int read;
        while ((read = basisFileStream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)) > 0)
        {
            var block = buffer.AsSpan(0, read);
            signatureWriter.WriteBlock(read, RollingChecksum.Calculate(block), SHA256.HashData(block));
        }
        signatureWriter.Finish();
    }
}
