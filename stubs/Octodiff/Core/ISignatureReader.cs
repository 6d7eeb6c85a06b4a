// Stand-in replacing the Octodiff package, which is not served here.
namespace Octodiff.Core;

/// <summary>Hands a basis file's signature to DeltaBuilder.</summary>
public interface ISignatureReader
{
    Signature ReadSignature();
}
