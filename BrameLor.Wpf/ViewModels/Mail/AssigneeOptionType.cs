/*
 * Mail assignee choices: an employee, no assignee, do not register, or spam.
 */
namespace BrameLor.Wpf.ViewModels.Mail;

public enum AssigneeOptionType
{
    Employee,
    NoAssignee,
    DoNotRegister,
    Spam
}
