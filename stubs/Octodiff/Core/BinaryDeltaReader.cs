// Stand-in replacing the Octodiff package, which is not served here.
using System.Text;
using Octodiff.Diagnostics;

namespace Octodiff.Core;

/// <summary>Reads a delta written by BinaryDeltaWriter from the stream's current position.</summary>
public class BinaryDeltaReader
{
    private readonly BinaryReader _reader;
    private byte[]? _expectedHash;

    public BinaryDeltaReader(Stream deltaStream, IProgressReporter progressReporter)
    {
        _reader = new BinaryReader(deltaStream, Encoding.UTF8, leaveOpen: true);
    }

    /// <summary>The SHA-256 hash of the file the delta rebuilds.</summary>
    public byte[] ExpectedHash => _expectedHash ??= ReadHeader();

    /// <summary>Calls writeData for each literal and copy(offset, length) for each basis range, in order.</summary>
    public void Apply(Action<byte[]> writeData, Action<long, long> copy)
    {
        _ = ExpectedHash;
        for (byte command; (command = _reader.ReadByte()) != Format.EndCommand;)
        {
            switch (command)
            {
                case Format.CopyCommand:
                    var offset = _reader.ReadInt64();
                    copy(offset, _reader.ReadInt64());
                    break;
                case Format.DataCommand:
                    var count = _reader.ReadInt32();
                    var data = _reader.ReadBytes(count);
                    writeData(data.Length == count ? data : throw new EndOfStreamException());
                    break;
                default:
                    throw new InvalidDataException($"Unknown delta command {command}.");
            }
        }
    }

    private byte[] ReadHeader()
    {
        Format.ReadHeader(_reader, Format.DeltaMagic, "delta");
        return Format.ReadHash(_reader);
    }
}
