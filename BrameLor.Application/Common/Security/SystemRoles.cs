namespace BrameLor.Application.Common.Security;

/// <summary>
/// Системные роли, которые взаимодействуют с бизнес-логикой.
/// Константы снижают риск опечаток в строковых сравнениях.
/// </summary>
public static class SystemRoles
{
    public const string Admin = "Админ";
    public const string Director = "Директор";
    public const string Manager = "Менеджер";
    public const string OfficeManager = "Офис-менеджер";

    /// <summary>
    /// Системные роли, которые нельзя удалять из БД (защита от случайного DELETE).
    /// </summary>
    public static readonly string[] ProtectedRoles = [Admin, Director, Manager, OfficeManager];

    /// <summary>
    /// Comparison ignores case, so "АДМИН" and "админ" are both treated as protected.
    /// </summary>
    public static bool IsProtected(string roleName) =>
        ProtectedRoles.Any(r => r.Equals(roleName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Проверка наличия хотя бы одной роли из <paramref name="allowedRoles"/> у пользователя.
    /// </summary>
    public static bool HasAnyRole(IReadOnlyList<string>? userRoles, params string[] allowedRoles)
    {
        // An empty or null list on either side means no access, never a match.
        if (userRoles == null || userRoles.Count == 0) return false;
        if (allowedRoles == null || allowedRoles.Length == 0) return false;

        foreach (var userRole in userRoles)
        {
            // Blank user roles are skipped so they can never match a blank allowed role.
            if (string.IsNullOrWhiteSpace(userRole)) continue;
            foreach (var allowed in allowedRoles)
            {
                if (userRole.Equals(allowed, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }
}
