using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services.Mail;

/// <summary>
/// Registers an incoming mail on the server (answering its registration number), or drops it.
/// </summary>
public interface IMailRegistrationService
{
    Task<string> RegisterMailAsync(MailMessage mail, long? assigneeId, string? assigneeEmail);
    Task IgnoreMailAsync(MailMessage mail);
    Task MarkAsSpamAsync(MailMessage mail);
}
