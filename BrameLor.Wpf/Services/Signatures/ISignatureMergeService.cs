/*
 * Declares the merge contract and the plain data types it returns. In
 * BouncyCastleSignatureMergeService, Merge reports its outcome through SignatureMergeResult rather
 * than by throwing. AnalyzeSigFiles returns one SignatureFileInfo per path and records each file's
 * error in that entry.
 */
namespace BrameLor.Wpf.Services.Signatures;

/// <summary>
/// Объединяет файлы подписей (.sig от КриптоПро, .p7s от КриптоARM) через BouncyCastle.
/// При объединении НЕ выполняется сетевой запрос.
/// </summary>
public interface ISignatureMergeService
{
    SignatureMergeResult Merge(IReadOnlyList<string> sigFilePaths, string outputPath);

    IReadOnlyList<SignatureFileInfo> AnalyzeSigFiles(IReadOnlyList<string> sigFilePaths);
}

/// <summary>
/// Only FilePath and FileName are required. An entry for a file that could not be read keeps empty
/// strings, a null SigningTime and IsValid false, with the reason in ErrorMessage.
/// </summary>
public class SignatureFileInfo
{
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    public string SubjectDN { get; init; } = string.Empty;
    public string IssuerDN { get; init; } = string.Empty;
    public string SignatureAlgorithm { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public DateTime? SigningTime { get; init; }
    public long FileSize { get; init; }
    public bool IsValid { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Success fills the path, counts, signers and size. Failure sets only ErrorMessage, leaving counts
/// at 0, OutputFilePath null and MergedSigners an empty array.
/// </summary>
public class SignatureMergeResult
{
    public bool IsSuccess { get; init; }
    public string? OutputFilePath { get; init; }
    public int TotalSignersCount { get; init; }
    public int TotalCertificatesCount { get; init; }
    public IReadOnlyList<MergedSignerInfo> MergedSigners { get; init; } = Array.Empty<MergedSignerInfo>();
    public string? ErrorMessage { get; init; }
    public long OutputFileSize { get; init; }

    public static SignatureMergeResult Success(
        string outputFilePath,
        int totalSigners,
        int totalCertificates,
        IReadOnlyList<MergedSignerInfo> mergedSigners,
        long outputFileSize) =>
        new()
        {
            IsSuccess = true,
            OutputFilePath = outputFilePath,
            TotalSignersCount = totalSigners,
            TotalCertificatesCount = totalCertificates,
            MergedSigners = mergedSigners,
            OutputFileSize = outputFileSize
        };

    public static SignatureMergeResult Failure(string errorMessage) =>
        new()
        {
            IsSuccess = false,
            ErrorMessage = errorMessage
        };
}

/// <summary>
/// In the merge service, SerialNumber holds base-16 digits and SignatureAlgorithm holds the dotted
/// OID string.
/// </summary>
public class MergedSignerInfo
{
    public string SubjectDN { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public string SignatureAlgorithm { get; init; } = string.Empty;
}
