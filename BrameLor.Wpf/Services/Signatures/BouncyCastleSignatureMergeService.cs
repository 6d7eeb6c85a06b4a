/*
 * Reads several CMS SignedData files (.sig/.p7s), checks that they sign the same content, and
 * writes one DER-encoded SignedData that holds every distinct SignerInfo, certificate and CRL from
 * them. It also reports signer details for each file. Merge parses all inputs first. It rejects
 * the set if content types differ, or if messageDigest values under the same algorithm differ. It
 * then drops duplicate signers by identifier plus signature bytes, and duplicate certificates and
 * CRLs by their DER bytes. The first file supplies the encapsulated content info and the outer
 * content type, and the class holds no state besides the logger.
 */
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace BrameLor.Wpf.Services.Signatures;

/// <summary>
/// Объединение CAdES-BES подписей через BouncyCastle.
/// При объединении нет сетевых запросов.
/// </summary>
public class BouncyCastleSignatureMergeService : ISignatureMergeService
{
    private readonly ILogger<BouncyCastleSignatureMergeService> _logger;
    private const string DataContentTypeOid = "1.2.840.113549.1.7.1";
    private const string SigningTimeOid = "1.2.840.113549.1.9.5";
    private const string MessageDigestOid = "1.2.840.113549.1.9.4";

    public BouncyCastleSignatureMergeService(ILogger<BouncyCastleSignatureMergeService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Problems are returned as a Failure result, not thrown: fewer than two paths, mismatched
    /// content, no signers, or any exception from reading, parsing or writing, which the catch
    /// below turns into a message. The output file is written only after every check has passed.
    /// </summary>
    public SignatureMergeResult Merge(IReadOnlyList<string> sigFilePaths, string outputPath)
    {
        if (sigFilePaths.Count < 2)
        {
            return SignatureMergeResult.Failure("Для объединения необходимо минимум 2 файла подписей.");
        }

        try
        {
            _logger.LogInformation("Начинаем объединение {Count} файлов подписей (.sig/.p7s)", sigFilePaths.Count);

            // All files are parsed before any check, so one unreadable file fails the whole merge
            // before anything is compared; the path is kept for error messages.
            var parsed = new List<(string Path, ContentInfo Ci, SignedData Sd)>();
            foreach (var path in sigFilePaths)
            {
                var bytes = File.ReadAllBytes(path);
                // Each file must be a single binary ASN.1 ContentInfo sequence, and input that is
                // not binary ASN.1 throws here.
                var ci = ContentInfo.GetInstance(Asn1Sequence.GetInstance(bytes));
                var sd = SignedData.GetInstance(ci.Content);
                parsed.Add((path, ci, sd));
                _logger.LogDebug(
                    "Распарсен файл подписи: {File}, SignerInfos: {Count}",
                    Path.GetFileName(path),
                    sd.SignerInfos.Count);
            }

            var first = parsed[0];
            var econtentType = first.Sd.EncapContentInfo.ContentType;
            // Each file is compared with the first, so the differing file is named; for types A,
            // A, B the third file is reported.
            for (var i = 1; i < parsed.Count; i++)
            {
                var other = parsed[i].Sd.EncapContentInfo.ContentType;
                if (!other.Equals(econtentType))
                {
                    return SignatureMergeResult.Failure(
                        $"Файл '{Path.GetFileName(parsed[i].Path)}' имеет другой eContentType " +
                        $"({other}), ожидался {econtentType}. " +
                        "Невозможно объединить подписи с разными типами контента.");
                }
            }

            // Only the first SignerInfo of each file is inspected. A file without signed
            // attributes or without a messageDigest attribute adds no entry, so this check never
            // rejects it. Entries have the form "algorithmOid|hexDigest", so equal digests from
            // two files collapse into one set entry.
            var allDigests = new HashSet<string>();
            foreach (var p in parsed)
            {
                var md = ExtractMessageDigest(p.Sd);
                if (md != null)
                {
                    // md is non-null only when the file has at least one SignerInfo, so index 0
                    // exists here.
                    var mdAlg = SignerInfo.GetInstance(p.Sd.SignerInfos[0]).DigestAlgorithm.Algorithm.Id;
                    allDigests.Add(mdAlg + "|" + md);
                }
            }
            // Two or more distinct digests under the same digest algorithm mean the files sign
            // different content. Digests made with different algorithms are not compared.
            if (allDigests.GroupBy(d => d.Split('|')[0]).Any(g => g.Count() > 1))
            {
                return SignatureMergeResult.Failure(
                    "Файлы подписей содержат разные значения messageDigest. " +
                    "Это означает, что подписи относятся к разным исходным файлам. " +
                    "Объединение невозможно.");
            }

            // Дедупликация SignerInfo
            var allSigners = new Asn1EncodableVector();
            var seenSignerKeys = new HashSet<string>();

            foreach (var p in parsed)
            {
                var path = p.Path;
                var sd = p.Sd;
                for (var si = 0; si < sd.SignerInfos.Count; si++)
                {
                    var signerEnc = sd.SignerInfos[si];
                    var key = BuildSignerKey(SignerInfo.GetInstance(signerEnc));
                    // The seen-key set spans all files, so the first occurrence in file order is
                    // kept and later identical copies are dropped, whether they sit in another
                    // file or in the same one. A SignerInfo with the same identifier but different
                    // signature bytes counts as a separate signer.
                    if (seenSignerKeys.Add(key))
                    {
                        allSigners.Add(signerEnc);
                        _logger.LogDebug("Добавлен SignerInfo из {File}", Path.GetFileName(path));
                    }
                    else
                    {
                        _logger.LogDebug("Пропущен дубликат SignerInfo из {File}", Path.GetFileName(path));
                    }
                }
            }

            // Reached only when every file has an empty SignerInfos set.
            if (allSigners.Count == 0)
            {
                return SignatureMergeResult.Failure("Не найдено ни одного SignerInfo в предоставленных файлах.");
            }

            // Files whose certificate or CRL set is null are filtered out, and the helper returns
            // null when no file carries any item.
            var mergedCerts = MergeAsn1SetByDer(parsed
                .Where(p => p.Sd.Certificates != null)
                .Select(p => p.Sd.Certificates!));

            var mergedCrls = MergeAsn1SetByDer(parsed
                .Where(p => p.Sd.CRLs != null)
                .Select(p => p.Sd.CRLs!));

            var mergedDigestAlgorithms = MergeDigestAlgorithms(parsed.Select(p => p.Sd));

            // The first file's EncapContentInfo is reused unchanged. The other files are matched
            // against it only by eContentType and messageDigest above. DER orders the members of a
            // SET OF by their encodings, so the signer order in the output need not follow the
            // file order.
            var mergedSignedData = new SignedData(
                mergedDigestAlgorithms,
                first.Sd.EncapContentInfo,
                mergedCerts,
                mergedCrls,
                new DerSet(allSigners));

            // The outer content type comes from the first file as well.
            var mergedContentInfo = new ContentInfo(first.Ci.ContentType, mergedSignedData);

            var outputBytes = mergedContentInfo.GetDerEncoded();
            File.WriteAllBytes(outputPath, outputBytes);

            _logger.LogInformation(
                "Объединение завершено: {OutputFile}, {SignerCount} подписантов, {Size} байт",
                Path.GetFileName(outputPath),
                allSigners.Count,
                outputBytes.Length);

            // Signers are read back from the merged SignedData and matched against the merged
            // certificates, so the report describes what was written.
            var mergedSigners = ExtractMergedSignersInfo(mergedSignedData, mergedCerts);

            // The certificate count is the number of distinct DER-encoded entries, or 0 when no
            // file had certificates.
            return SignatureMergeResult.Success(
                outputFilePath: outputPath,
                totalSigners: allSigners.Count,
                totalCertificates: mergedCerts?.Count ?? 0,
                mergedSigners: mergedSigners,
                outputFileSize: outputBytes.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при объединении файлов подписей (.sig/.p7s)");
            return SignatureMergeResult.Failure($"Ошибка при объединении подписей: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns one entry per path, in input order. Each file has its own try, so a broken file
    /// becomes an invalid entry and the rest are still read. Here IsValid only means the file
    /// parsed and has a SignerInfo; no signature is verified.
    /// </summary>
    public IReadOnlyList<SignatureFileInfo> AnalyzeSigFiles(IReadOnlyList<string> sigFilePaths)
    {
        var results = new List<SignatureFileInfo>();

        foreach (var path in sigFilePaths)
        {
            try
            {
                var fileInfo = new FileInfo(path);
                var bytes = File.ReadAllBytes(path);
                var ci = ContentInfo.GetInstance(Asn1Sequence.GetInstance(bytes));
                var sd = SignedData.GetInstance(ci.Content);

                if (sd.SignerInfos.Count > 0)
                {
                    // Only the first SignerInfo of a file is described, even if it has several.
                    var si = SignerInfo.GetInstance(sd.SignerInfos[0]);
                    var cert = FindSignerCertificate(si, sd.Certificates);

                    results.Add(new SignatureFileInfo
                    {
                        FilePath = path,
                        FileName = fileInfo.Name,
                        SubjectDN = (string)cert?.SubjectDN?.ToString()! ?? "Неизвестный подписант",
                        IssuerDN = (string)cert?.IssuerDN?.ToString()! ?? "",
                        SignatureAlgorithm = si.SignatureAlgorithm.Algorithm.Id,
                        SerialNumber = (string)cert?.SerialNumber.ToString(16)! ?? "",
                        SigningTime = ExtractSigningTime(si),
                        FileSize = fileInfo.Length,
                        IsValid = true
                    });
                }
                else
                {
                    results.Add(new SignatureFileInfo
                    {
                        FilePath = path,
                        FileName = fileInfo.Name,
                        FileSize = fileInfo.Length,
                        IsValid = false,
                        ErrorMessage = "Файл не содержит SignerInfo"
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка парсинга файла подписи (.sig/.p7s): {File}", path);
                // FileSize is left at 0 in this branch.
                results.Add(new SignatureFileInfo
                {
                    FilePath = path,
                    FileName = Path.GetFileName(path),
                    IsValid = false,
                    ErrorMessage = $"Ошибка парсинга: {ex.Message}"
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Returns the hex of the first value of the messageDigest attribute in the first SignerInfo.
    /// Returns null when there is no signer, no signed attributes or no such attribute.
    /// </summary>
    private static string? ExtractMessageDigest(SignedData signedData)
    {
        if (signedData.SignerInfos.Count == 0)
        {
            return null;
        }

        var si = SignerInfo.GetInstance(signedData.SignerInfos[0]);
        var signedAttrs = si.SignedAttrs;
        if (signedAttrs == null)
        {
            return null;
        }

        foreach (var attrEnc in signedAttrs)
        {
            var attr = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(attrEnc);
            if (attr.AttrType.Id == MessageDigestOid && attr.AttrValues.Count > 0)
            {
                var value = Asn1OctetString.GetInstance(attr.AttrValues[0]);
                return Hex.ToHexString(value.GetOctets());
            }
        }
        return null;
    }

    /// <summary>
    /// The key joins the hex of the DER-encoded signer identifier and the hex of the signature
    /// bytes with "|". Two SignerInfos are duplicates only if both parts match exactly.
    /// </summary>
    private static string BuildSignerKey(SignerInfo si)
    {
        var issuerSerialDer = si.SignerID.ToAsn1Object().GetDerEncoded();
        var sigOctets = si.Signature.GetOctets();
        return Hex.ToHexString(issuerSerialDer) + "|" + Hex.ToHexString(sigOctets);
    }

    /// <summary>
    /// Deduplicates across all sets by exact DER bytes (ordinal comparison of hex) and keeps the
    /// first occurrence in order. Returns null rather than an empty set when there are no items.
    /// </summary>
    private static Asn1Set? MergeAsn1SetByDer(IEnumerable<Asn1Set> sets)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new Asn1EncodableVector();

        foreach (var set in sets)
        {
            foreach (Asn1Encodable item in set)
            {
                var hex = Hex.ToHexString(item.ToAsn1Object().GetDerEncoded());
                if (seen.Add(hex))
                {
                    result.Add(item);
                }
            }
        }

        return result.Count == 0 ? null : new DerSet(result);
    }

    /// <summary>
    /// Entries are deduplicated by algorithm OID alone, so two entries with the same OID but
    /// different parameter encodings keep only the first. Never returns null; the set is empty only
    /// if every input set is empty.
    /// </summary>
    private static Asn1Set MergeDigestAlgorithms(IEnumerable<SignedData> containers)
    {
        var seen = new HashSet<string>();
        var result = new Asn1EncodableVector();

        foreach (var sd in containers)
        {
            foreach (Asn1Encodable item in sd.DigestAlgorithms)
            {
                var algId = AlgorithmIdentifier.GetInstance(item);
                if (seen.Add(algId.Algorithm.Id))
                {
                    result.Add(item);
                }
            }
        }

        return new DerSet(result);
    }

    /// <summary>
    /// Matches a certificate by issuer name equivalence and equal serial number. A certificate that
    /// fails to parse is skipped by the inner catch. A signer identifier that cannot be read as
    /// issuer and serial ends in the outer catch, and the method returns null.
    /// </summary>
    private static X509Certificate? FindSignerCertificate(SignerInfo si, Asn1Set? certificates)
    {
        if (certificates == null)
        {
            return null;
        }

        try
        {
            var isn = IssuerAndSerialNumber.GetInstance(si.SignerID);
            foreach (Asn1Encodable certEnc in certificates)
            {
                try
                {
                    var cert = new X509Certificate(X509CertificateStructure.GetInstance(certEnc));
                    if (cert.IssuerDN.Equivalent(isn.Issuer) && cert.SerialNumber.Equals(isn.SerialNumber.Value))
                    {
                        return cert;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Returns the first signingTime value that is a UTCTime or a GeneralizedTime. Values of any
    /// other type are skipped and the search goes on, and the method returns null if none is found.
    /// </summary>
    private static DateTime? ExtractSigningTime(SignerInfo si)
    {
        var signedAttrs = si.SignedAttrs;
        if (signedAttrs == null)
        {
            return null;
        }

        foreach (var attrEnc in signedAttrs)
        {
            var attr = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(attrEnc);
            if (attr.AttrType.Id == SigningTimeOid && attr.AttrValues.Count > 0)
            {
                var value = attr.AttrValues[0];
                if (value is Asn1UtcTime utcTime)
                {
                    return utcTime.ToDateTime();
                }

                if (value is Asn1GeneralizedTime genTime)
                {
                    return genTime.ToDateTime();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Builds one entry per SignerInfo, in the merged set's order, with the same placeholders as
    /// AnalyzeSigFiles when no certificate matches.
    /// </summary>
    private static IReadOnlyList<MergedSignerInfo> ExtractMergedSignersInfo(SignedData signedData, Asn1Set? certificates)
    {
        var result = new List<MergedSignerInfo>();

        for (var i = 0; i < signedData.SignerInfos.Count; i++)
        {
            var si = SignerInfo.GetInstance(signedData.SignerInfos[i]);
            var cert = FindSignerCertificate(si, certificates);

            result.Add(new MergedSignerInfo
            {
                SubjectDN = (string)cert?.SubjectDN?.ToString()! ?? "Неизвестный подписант",
                SerialNumber = (string)cert?.SerialNumber.ToString(16)! ?? "",
                SignatureAlgorithm = si.SignatureAlgorithm.Algorithm.Id
            });
        }

        return result;
    }
}
