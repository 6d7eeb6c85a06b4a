using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Communication;

/// <summary>
/// Токены упоминаний @user в сообщениях проектного чата.
/// </summary>
public static class ProjectChatMentionHelper
{
    /// <summary>
    /// Возвращает токен для вставки после @ — часть email до символа @.
    /// </summary>
    public static string? GetMentionToken(ProjectMemberModel? member)
    {
        if (member == null)
            return null;

        var email = member.Email?.Trim();
        if (string.IsNullOrEmpty(email))
            return null;

        var at = email.IndexOf('@');
        if (at <= 0)
            return null;

        return email[..at];
    }
}
