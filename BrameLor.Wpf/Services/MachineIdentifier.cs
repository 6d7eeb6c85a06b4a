/*
 * Builds a string identifier for the computer from several sources, tried in order: a motherboard
 * serial parsed from wmic output, the MachineGuid registry value, and then a SHA-256 hash of
 * environment values plus the wmic system UUID. Each helper logs its own failure and returns null,
 * so the next source is tried. The first result is kept in _cachedMachineId and returned by every
 * later call on this instance. If an exception escapes that chain, a hash that includes the
 * current time is stored instead.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace BrameLor.Wpf.Services;
/// <summary>
/// Получает уникальный идентификатор компьютера для привязки лицензии.
/// </summary>
public class MachineIdentifier : IMachineIdentifier
{
    private readonly ILogger<MachineIdentifier>? _logger;
    /// <summary>
    /// Written only under _lockObject; null or empty means no identifier has been computed yet.
    /// </summary>
    private string? _cachedMachineId;
    private readonly object _lockObject = new();

    public MachineIdentifier(ILogger<MachineIdentifier>? logger = null)
    {
        _logger = logger;
    }

    public string GetMachineId()
    {
        // Fast path without the lock. The check is repeated inside the lock, so callers that race
        // on the first call don't each rebuild the identifier.
        if (!string.IsNullOrEmpty(_cachedMachineId))
        {
            return _cachedMachineId;
        };

        lock (_lockObject)
        {
            if (!string.IsNullOrEmpty(_cachedMachineId))
            {
                return _cachedMachineId;
            };

            try
            {
                // 1.Пробуем серийный номер материнской платы
                var motherboardSerial = GetMotherboardSerialNumber();
                // The serial is skipped when it matches one of these literal values or is five
                // characters or shorter, and then the registry value is tried.
                if (!string.IsNullOrEmpty(motherboardSerial) &&
                    motherboardSerial != "To be filled by O.E.M." &&
                    motherboardSerial != "Default string" &&
                    motherboardSerial != "None" &&
                    motherboardSerial.Length > 5)
                {
                    _cachedMachineId = motherboardSerial;
                    _logger?.LogInformation(
                        "MachineId получен из серийного номера материнской платы: {Id}",
                        MaskId(_cachedMachineId));
                    return _cachedMachineId;
                }

                // 2.Пробуем MachineGuid из реестра
                var machineGuid = GetMachineGuidFromRegistry();
                if (!string.IsNullOrEmpty(machineGuid))
                {
                    _cachedMachineId = machineGuid;
                    _logger?.LogInformation(
                        "MachineId получен из реестра Windows (MachineGuid): {Id}",
                        MaskId(_cachedMachineId));
                    return _cachedMachineId;
                }

                // 3.Генерируем ID из комбинации параметров системы
                var combinedId = GenerateCombinedId();
                // The hash is cached like the other sources, so it is computed at most once per
                // instance unless an exception leads to the fallback.
                _cachedMachineId = combinedId;
                _logger?.LogWarning(
                    "MachineId сгенерирован из комбинации параметров: {Id}",
                   MaskId(_cachedMachineId));

                return _cachedMachineId;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Ошибка получения MachineId");
                // The fallback includes the current tick count, so it must be stored here;
                // recomputing it would give a different value.
                _cachedMachineId = GenerateFallbackId();
                return _cachedMachineId;
            };
        };
    }

    public string GetHostname()
    {
        return Environment.MachineName;
    }

    public string GetOSVersion()
    {
        return Environment.OSVersion.VersionString;
    }

    private string? GetMotherboardSerialNumber()
    {
        try
        {
            var result = ExecuteCommand("wmic", "baseboard get serialnumber");
            if (!string.IsNullOrEmpty(result))
            {
                // Empty lines are dropped, so index 0 is the column header that wmic prints and
                // index 1 is the serial. If there is only one line, null is returned.
                var lines = result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 1)
                {
                    return lines[1].Trim();
                };
            };
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Не удалось получить серийный номер материнской платы через wmic");
        }

        return null;
    }

    private string? GetMachineGuidFromRegistry()
    {
        try
        {
            // A missing key gives null, and the null-conditional calls below then return null
            // without throwing.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid");
            return value?.ToString();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Не удалось получить MachineGuid из реестра");
        }
        return null;
    }

    private string? ExecuteCommand(string fileName, string arguments)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            process.Start();
            var output = process.StandardOutput.ReadToEnd();
            // Output is read to the end before this wait. The wait is capped at 5000 ms and its
            // result is not checked.
            process.WaitForExit(5000);

            // May be an empty string; callers treat empty output the same as null.
            return output;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Ошибка выполнения команды: {FileName} {Arguments}", fileName, arguments);
            return null;
        }
    }

    private string GenerateCombinedId()
    {
        var sb = new StringBuilder();
        sb.Append(Environment.MachineName);
        sb.Append(Environment.UserDomainName);
        // The processor count is appended as its decimal text, so a machine with 8 cores adds 8 to
        // the hashed string.
        sb.Append(Environment.ProcessorCount);

        var systemUuid = GetSystemUuidViaWmic();
        if (!string.IsNullOrEmpty(systemUuid))
        {
            sb.Append(systemUuid);
        };

        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
        // SHA-256 gives 32 bytes, which is 64 hex characters, and only the first 32 are kept.
        return Convert.ToHexString(hash)[..32];
    }

    private string? GetSystemUuidViaWmic()
    {
        try
        {
            var result = ExecuteCommand("wmic", "csproduct get uuid");
            if (!string.IsNullOrEmpty(result))
            {
                var lines = result.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 1)
                {
                    var uuid = lines[1].Trim();
                    // An all-zero UUID is discarded, so it never becomes part of the combined
                    // hash.
                    if (uuid != "00000000-0000-0000-0000-000000000000")
                    {
                        return uuid;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Не удалось получить UUID системы через wmic");
        }
        return null;
    }

    private string GenerateFallbackId()
    {
        var fallback = $"BrameLor-{Environment.MachineName}-{Environment.UserDomainName}-{DateTime.UtcNow.Ticks}";
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback));
        // The FB- prefix plus 28 hex characters gives a 31-character id.
        return "FB-" + Convert.ToHexString(hash)[..28];
    }

    private static string MaskId(string id)
    {
        // Ids of eight characters or fewer are fully hidden. Longer ones keep four characters at
        // each end, so ABCDEFGHIJ is logged as ABCD...GHIJ.
        if (string.IsNullOrEmpty(id) || id.Length <= 8)
        {
            return "***";
        }
        else
        {
            return id.Substring(0, 4) + "..." + id.Substring(id.Length - 4);
        }
    }
}
