// Stand-in replacing the Octodiff package, which is not served here.
using System.Text;
using Octodiff.Diagnostics;

namespace Octodiff.Core;

/// <summary>Reads a signature written by SignatureWriter from the stream's current position.</summary>
public class SignatureReader
{
    private readonly Stream _stream;

    public SignatureReader(Stream signatureStream, IProgressReporter progressReporter)
    {
        _stream = signatureStream;
    }

    public Signature ReadSignature()
    {
        using var reader = new BinaryReader(_stream, Encoding.UTF8, leaveOpen: true);
        Format.ReadHeader(reader, Format.SignatureMagic, "signature");
        var blockSize = reader.ReadInt32();
        var blocks = new List<SignatureBlock>();
        long offset = 0;
        for (int length; (length = reader.ReadInt32()) != 0; offset += length)
            blocks.Add(new SignatureBlock(offset, length, reader.ReadUInt32(), Format.ReadHash(reader)));
        return new Signature(blockSize, blocks);
    }
}
