namespace BrameLor.Wpf.Services.Mail;

/// <summary>
/// Sends the registration reply and the forward to the assignee; each returns the sent message.
/// </summary>
public interface ISmtpMailService
{
    Task<byte[]> SendRegistrationReplyAsync(string toEmail, string originalSubject, string originalMessageId,
        string registrationNumber, DateTime registrationDate);

    Task<byte[]> ForwardToAssigneeAsync(string toEmail, string originalSubject, string originalBody,
        string originalFrom, string registrationNumber, byte[]? originalMessageBytes = null);
}
