/*
 * Holds the role names treated as project admin roles and a set of permission names, both matched
 * ignoring letter case, plus the test the assignment checks rely on.
 */
namespace BrameLor.Application.Projects.Common;

public static class ProjectMemberRoleRules
{
    public static readonly HashSet<string> AdminProjectRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Админ",
        "Директор"
    };

    public static readonly HashSet<string> ProjectManagerPermissions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Просмотр проектов",
        "Создание проектов",
        "Редактирование проектов",
        "Удаление проектов",
        "Просмотр задач",
        "Создание задач",
        "Редактирование задач",
        "Удаление задач",
        "Просмотр файлов",
        "Загрузка файлов",
        "Редактирование файлов",
        "Удаление файлов",
        "Просмотр пользователей"
    };

    /// <summary>
    /// Null, empty or whitespace names are never admin, so a missing role gives false.
    /// </summary>
    public static bool IsAdminProjectRole(string? roleName)
        => !string.IsNullOrWhiteSpace(roleName) && AdminProjectRoles.Contains(roleName);
}
