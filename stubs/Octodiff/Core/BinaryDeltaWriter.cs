// Stand-in replacing the Octodiff package, which is not served here.
using System.Text;

namespace Octodiff.Core;

/// <summary>
/// Writes a delta to a stream: the header and the SHA-256 hash of the file it rebuilds, then one
/// command a step: 1 = copy (offset, length as Int64), 2 = data (Int32 length, then the bytes),
/// 0 = end. The stream is left open.
/// </summary>
public class BinaryDeltaWriter : IDeltaWriter
{
    private readonly BinaryWriter _writer;

    public BinaryDeltaWriter(Stream deltaStream)
    {
        _writer = new BinaryWriter(deltaStream, Encoding.UTF8, leaveOpen: true);
    }

    public void WriteMetadata(byte[] expectedHash)
    {
        Format.WriteHeader(_writer, Format.DeltaMagic);
        _writer.Write(expectedHash);
    }

    public void WriteCopyCommand(long offset, long length)
    {
        _writer.Write(Format.CopyCommand);
        _writer.Write(offset);
        _writer.Write(length);
    }

    public void WriteDataCommand(byte[] source, int offset, int count)
    {
        _writer.Write(Format.DataCommand);
        _writer.Write(count);
        _writer.Write(source, offset, count);
    }

    public void Finish()
    {
        _writer.Write(Format.EndCommand);
        _writer.Flush();
    }
}
