using System.Security.Cryptography;
using System.Text;
using BrameLor.Application.Licensing;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Reads the licence file named by LicenseFile and checks its signature with the vendor's public
/// key (LicensePublicKeyPem). Without a LicenseFile the licence is bypassed only in the
/// Development and Test environments; elsewhere there is then no valid licence.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private const string DefaultInstallPath = "App_Data/license.jwt";

    private readonly IConfiguration _configuration;
    private readonly IHostEnvironment _environment;
    private readonly ILicenseClock _clock;
    private readonly ILogger<LicenseService> _logger;
    private readonly object _sync = new();
    private LicenseSnapshot _current = new();
    private bool _bypassed;

    public LicenseService(IConfiguration configuration, IHostEnvironment environment, ILicenseClock clock, ILogger<LicenseService> logger)
    {
        _configuration = configuration;
        _environment = environment;
        _clock = clock;
        _logger = logger;
        Reload();
    }

    public bool IsBypassed => _bypassed;

    /// <summary>
    /// A bypass allows the business API whatever Current holds.
    /// </summary>
    public bool IsBusinessApiAllowed => _bypassed || Current.IsValid;

    /// <summary>
    /// These reads pair with the locked writes in TryInstall and Reload.
    /// </summary>
    public LicenseSnapshot Current { get { lock (_sync) return _current; } }

    public string? BlockCode => IsBusinessApiAllowed ? null : Current.ErrorCode ?? LicenseErrorCodes.Invalid;

    public string? BlockMessage => IsBusinessApiAllowed ? null : Current.ErrorMessage;

    /// <summary>
    /// The build date is the assembly file's last write time (UTC). Validate compares it with the
    /// licence's support date.
    /// </summary>
    public DateOnly BuildDate => DateOnly.FromDateTime(System.IO.File.GetLastWriteTimeUtc(typeof(LicenseService).Assembly.Location));

    public bool HasModule(LicenseModule module) => _bypassed || (Current.IsValid && LicenseRules.HasModule(Current.Modules, module));

    public string GetMachineFingerprint()
    {
        // Without /etc/machine-id, for example on Windows, only the machine name is hashed.
        var machineId = System.IO.File.Exists("/etc/machine-id") ? System.IO.File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{machineId}"));
        // The result is 64 lowercase hex characters. Validate compares fingerprints ignoring case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public LicenseInstallResult TryInstall(string licenseJwt)
    {
        // The licence is checked before anything is written, so an invalid licence never
        // overwrites the file on disk.
        var snapshot = Validate(licenseJwt);
        if (!snapshot.IsValid)
            return new LicenseInstallResult { Success = false, Code = snapshot.ErrorCode ?? LicenseErrorCodes.Invalid, Message = snapshot.ErrorMessage ?? "Лицензия недействительна." };

        // With LicenseFile unset, the licence goes to the default path, which Reload also reads
        // whenever no bypass applies.
        var path = LicenseFilePath ?? DefaultInstallPath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        System.IO.File.WriteAllText(path, licenseJwt.Trim());
        lock (_sync)
        {
            _current = snapshot;
            // A successful install ends a bypass. A later Reload in Development or Test with
            // LicenseFile unset turns the bypass back on.
            _bypassed = false;
        }
        _logger.LogInformation("Лицензия {LicenseId} установлена для {Licensee}", snapshot.LicenseId, snapshot.Licensee);
        return new LicenseInstallResult { Success = true, Code = "OK", Message = "Лицензия установлена." };
    }

    public void Reload()
    {
        var path = LicenseFilePath;
        LicenseSnapshot snapshot;
        var bypassed = false;
        // The bypass needs both an unset LicenseFile and an allowed environment. A configured
        // LicenseFile is always validated.
        if (path == null && LicenseRules.IsBypassAllowedForEnvironment(_environment.EnvironmentName))
        {
            snapshot = LicenseSnapshot.Bypass();
            bypassed = true;
        }
        else
        {
            path ??= DefaultInstallPath;
            snapshot = System.IO.File.Exists(path)
                ? Validate(System.IO.File.ReadAllText(path))
                : Invalid(LicenseErrorCodes.Invalid, "Файл лицензии не найден.");
        }

        // The snapshot and the bypass flag change together under the lock, so readers never see a
        // mixed pair.
        lock (_sync)
        {
            _current = snapshot;
            _bypassed = bypassed;
        }
    }

    private string? LicenseFilePath
    {
        get
        {
            var path = _configuration["LicenseFile"];
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
    }

    private LicenseSnapshot Validate(string licenseJwt)
    {
        var publicKeyPem = _configuration["LicensePublicKeyPem"];
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            return Invalid(LicenseErrorCodes.Invalid, "Открытый ключ лицензий не настроен.");

        var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(publicKeyPem);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return Invalid(LicenseErrorCodes.Invalid, "Открытый ключ лицензий не читается.");
        }

        // ValidateLifetime is false, so an expired token still passes the signature check. Only a
        // trial's expiry counts, and it is checked below against the licence clock.
        var result = new JsonWebTokenHandler().ValidateTokenAsync(licenseJwt.Trim(), new TokenValidationParameters
        {
            ValidIssuer = LicenseClaimNames.Issuer,
            ValidAudience = LicenseClaimNames.Audience,
            IssuerSigningKey = new RsaSecurityKey(rsa),
            ValidateLifetime = false
        }).GetAwaiter().GetResult();
        if (!result.IsValid)
            return Invalid(LicenseErrorCodes.Invalid, "Подпись лицензии не прошла проверку.");

        var claims = result.ClaimsIdentity;
        string Claim(string name) => claims.FindFirst(name)?.Value ?? string.Empty;
        // A missing or empty type claim counts as perpetual.
        var type = string.IsNullOrEmpty(Claim(LicenseClaimNames.LicenseType)) ? LicenseClaimNames.TypePerpetual : Claim(LicenseClaimNames.LicenseType);
        // A missing or unparseable support date becomes DateOnly.MinValue, which makes
        // IsSupportActive false.
        var supportUntil = DateOnly.TryParse(Claim(LicenseClaimNames.SupportUntil), out var until) ? until : DateOnly.MinValue;
        var expires = (result.SecurityToken as JsonWebToken)?.ValidTo;
        var fingerprint = Claim(LicenseClaimNames.Fingerprint);
        // AnyFingerprint matches every server.
        var fingerprintMatches = fingerprint == LicenseClaimNames.AnyFingerprint
            || string.Equals(fingerprint, GetMachineFingerprint(), StringComparison.OrdinalIgnoreCase);
        var now = _clock.UtcNow;

        string? errorCode = null, errorMessage = null;
        // Only the first failure is reported, in this order: fingerprint, trial expiry, then build
        // date.
        if (!fingerprintMatches)
            (errorCode, errorMessage) = (LicenseErrorCodes.Fingerprint, "Лицензия выдана для другого сервера.");
        else if (type == LicenseClaimNames.TypeTrial && expires.HasValue && expires.Value < now)
            (errorCode, errorMessage) = (LicenseErrorCodes.TrialExpired, "Пробный период истёк.");
        else if (!LicenseRules.IsBuildCovered(BuildDate, supportUntil))
            (errorCode, errorMessage) = (LicenseErrorCodes.Version, "Эта сборка вышла после окончания поддержки лицензии.");

        return new LicenseSnapshot
        {
            IsPresent = true,
            IsValid = errorCode == null,
            Licensee = Claim("sub"),
            LicenseId = Claim("jti"),
            LicenseType = type,
            MaxUsers = int.TryParse(Claim(LicenseClaimNames.MaxUsers), out var max) ? max : 0,
            Modules = LicenseRules.ParseModules(Claim(LicenseClaimNames.Modules)),
            SupportUntil = supportUntil,
            TrialExpiresAtUtc = type == LicenseClaimNames.TypeTrial ? expires : null,
            FingerprintClaim = fingerprint,
            FingerprintMatches = fingerprintMatches,
            IsSupportActive = DateOnly.FromDateTime(now) <= supportUntil,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage
        };
    }

    private static LicenseSnapshot Invalid(string code, string message) => new() { ErrorCode = code, ErrorMessage = message };
}

/// <summary>The licence's clock: the system's UTC time.</summary>
public sealed class SystemLicenseClock : ILicenseClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
