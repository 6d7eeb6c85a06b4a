// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Core;

/// <summary>
/// The constants and headers of this stand-in's own binary signature and delta formats. Both start
/// with a four-byte magic and a version byte; numbers are little-endian; hashes are SHA-256.
/// </summary>
internal static class Format
{
    public const int BlockSize = 2048;
    public const int HashLength = 32;
    public const byte Version = 1;
    public const byte EndCommand = 0;
    public const byte CopyCommand = 1;
    public const byte DataCommand = 2;

    public static ReadOnlySpan<byte> SignatureMagic => "BLSG"u8;
    public static ReadOnlySpan<byte> DeltaMagic => "BLDT"u8;

    public static void WriteHeader(BinaryWriter writer, ReadOnlySpan<byte> magic)
    {
        writer.Write(magic);
        writer.Write(Version);
    }

    public static void ReadHeader(BinaryReader reader, ReadOnlySpan<byte> magic, string what)
    {
        if (!reader.ReadBytes(magic.Length).AsSpan().SequenceEqual(magic) || reader.ReadByte() != Version)
            throw new InvalidDataException($"The stream is not a {what} in the expected format.");
    }

    public static byte[] ReadHash(BinaryReader reader)
    {
        var hash = reader.ReadBytes(HashLength);
        return hash.Length == HashLength ? hash : throw new EndOfStreamException();
    }
}
