/*
 * Represents licence failures with a machine-readable code and the HTTP status to report, created
 * through one factory method per case.
 */
using BrameLor.Application.Licensing;

namespace BrameLor.Application.Common.Exceptions;

/// <summary>Ошибка лицензии (модуль, места, невалидный ключ).</summary>
public sealed class LicenseException : Exception
{
    public string Code { get; }
    public int HttpStatusCode { get; }

    public LicenseException(string message, string code, int httpStatusCode)
        : base(message)
    {
        Code = code;
        HttpStatusCode = httpStatusCode;
    }

    /// <summary>
    /// Returns 403 with code LICENSE_MODULE; the message names the module through
    /// LicenseRules.ToClaimToken.
    /// </summary>
    public static LicenseException ModuleDenied(LicenseModule module) =>
        new(
            $"Модуль «{LicenseRules.ToClaimToken(module)}» не входит в лицензию.",
            code: "LICENSE_MODULE",
            httpStatusCode: 403);

    /// <summary>
    /// Returns 409 with code LICENSE_SEATS; the message shows both counts, e.g. used 10 and max 10
    /// read as 10 of 10 seats taken.
    /// </summary>
    public static LicenseException SeatsExhausted(int used, int max) =>
        new(
            $"Исчерпан лимит лицензии: занято {used} из {max} мест. Деактивируйте неиспользуемые учётки или докупите места.",
            code: "LICENSE_SEATS",
            httpStatusCode: 409);

    /// <summary>
    /// Returns 503 with code LICENSE_INVALID when there is no valid licence at all.
    /// </summary>
    public static LicenseException BusinessApiBlocked() =>
        new(
            "Нет действующей лицензии. Вставьте ключ на странице «Лицензия» или обратитесь к администратору.",
            code: "LICENSE_INVALID",
            httpStatusCode: 503);
}
