// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Core;

/// <summary>
/// Wraps a delta writer and merges copy commands whose basis ranges follow each other into one,
/// so a long unchanged run costs one command instead of one a block.
/// </summary>
public class AggregateCopyOperationsDecorator : IDeltaWriter
{
    private readonly IDeltaWriter _inner;
    private long _pendingOffset;
    private long _pendingLength;

    public AggregateCopyOperationsDecorator(IDeltaWriter inner)
    {
        _inner = inner;
    }

    public void WriteMetadata(byte[] expectedHash) => _inner.WriteMetadata(expectedHash);

    public void WriteCopyCommand(long offset, long length)
    {
        if (_pendingLength > 0 && _pendingOffset + _pendingLength == offset)
        {
            _pendingLength += length;
            return;
        }
        FlushPendingCopy();
        _pendingOffset = offset;
        _pendingLength = length;
    }

    public void WriteDataCommand(byte[] source, int offset, int count)
    {
        FlushPendingCopy();
        _inner.WriteDataCommand(source, offset, count);
    }

    public void Finish()
    {
        FlushPendingCopy();
        _inner.Finish();
    }

    private void FlushPendingCopy()
    {
        if (_pendingLength > 0)
            _inner.WriteCopyCommand(_pendingOffset, _pendingLength);
        _pendingLength = 0;
    }
}
