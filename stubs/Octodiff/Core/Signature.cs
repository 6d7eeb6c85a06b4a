// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Core;

/// <summary>The signature of a basis file: the block size it was cut with and each block's checksums.</summary>
public sealed record Signature(int BlockSize, IReadOnlyList<SignatureBlock> Blocks);

/// <summary>One block of the basis file: where it lies, its rolling checksum and its SHA-256 hash.</summary>
public sealed record SignatureBlock(long Offset, int Length, uint RollingChecksum, byte[] Hash);
