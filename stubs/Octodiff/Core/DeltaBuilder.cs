// Stand-in replacing the Octodiff package, which is not served here.
using System.Security.Cryptography;

namespace Octodiff.Core;

/// <summary>
/// Compares the new file, from its current position, with a basis file's signature: a window of one
/// block slides over the new file, and where its rolling checksum and then its hash match a basis
/// block, that block is copied; the bytes between matches are sent as literal data.
/// </summary>
public class DeltaBuilder
{
    public void BuildDelta(Stream newFileStream, SignatureReader signatureReader, IDeltaWriter deltaWriter)
    {
        byte[] data;
        using (var buffer = new MemoryStream())
        {
            newFileStream.CopyTo(buffer);
            data = buffer.ToArray();
        }
        var signature = signatureReader.ReadSignature();
        deltaWriter.WriteMetadata(SHA256.HashData(data));

        var size = signature.BlockSize;
        var blocksByChecksum = signature.Blocks.Where(b => b.Length == size)
            .GroupBy(b => b.RollingChecksum)
            .ToDictionary(g => g.Key, g => g.ToArray());

        var literalStart = 0;
        void WriteLiteralUpTo(int end)
        {
            if (end > literalStart)
                deltaWriter.WriteDataCommand(data, literalStart, end - literalStart);
        }

        var position = 0;
        var checksum = data.Length >= size ? RollingChecksum.Calculate(data.AsSpan(0, size)) : 0;
        while (position + size <= data.Length)
        {
            if (blocksByChecksum.TryGetValue(checksum, out var candidates)
                && FindBlock(candidates, data.AsSpan(position, size)) is { } match)
            {
                WriteLiteralUpTo(position);
                deltaWriter.WriteCopyCommand(match.Offset, size);
                position += size;
                literalStart = position;
                if (position + size <= data.Length)
                    checksum = RollingChecksum.Calculate(data.AsSpan(position, size));
                continue;
            }
            if (position + size < data.Length)
                checksum = RollingChecksum.Rotate(checksum, data[position], data[position + size], size);
            position++;
        }

        // The basis's last block is shorter than the others; it can still match the new file's end.
        var last = signature.Blocks.Count > 0 ? signature.Blocks[^1] : null;
        var tailStart = data.Length - (last?.Length ?? 0);
        if (last != null && last.Length < size && tailStart >= literalStart
            && FindBlock([last], data.AsSpan(tailStart)) != null)
        {
            WriteLiteralUpTo(tailStart);
            deltaWriter.WriteCopyCommand(last.Offset, last.Length);
        }
        else
        {
            WriteLiteralUpTo(data.Length);
        }
        deltaWriter.Finish();
    }

    private static SignatureBlock? FindBlock(SignatureBlock[] candidates, ReadOnlySpan<byte> window)
    {
        var hash = SHA256.HashData(window);
        foreach (var block in candidates)
        {
            if (block.Hash.AsSpan().SequenceEqual(hash))
                return block;
        }
        return null;
    }
}
