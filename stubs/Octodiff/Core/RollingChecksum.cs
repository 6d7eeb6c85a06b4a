// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Core;

/// <summary>
/// The weak checksum of a block: the low 16 bits hold the sum of its bytes, the high 16 bits the sum
/// weighted by each byte's distance from the block's end. Sliding the window by one byte updates it
/// in constant time.
/// </summary>
internal static class RollingChecksum
{
    public static uint Calculate(ReadOnlySpan<byte> block)
    {
        uint sum = 0, weighted = 0;
        for (var i = 0; i < block.Length; i++)
        {
            sum += block[i];
            weighted += (uint)(block.Length - i) * block[i];
        }
        return (sum & 0xFFFF) | (weighted << 16);
    }

    public static uint Rotate(uint checksum, byte removed, byte added, int blockLength)
    {
        var sum = (checksum - removed + added) & 0xFFFF;
        var weighted = ((checksum >> 16) - (uint)blockLength * removed + sum) & 0xFFFF;
        return sum | (weighted << 16);
    }
}
