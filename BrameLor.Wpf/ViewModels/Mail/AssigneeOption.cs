namespace BrameLor.Wpf.ViewModels.Mail;

/// <summary>
/// Вариант разметки письма: сотрудник-ответственный или служебный вариант
/// (без ответственного, не регистрировать, спам).
/// </summary>
public class AssigneeOption
{
    /// <summary>Идентификатор сотрудника-ответственного.</summary>
    public long? UserId { get; set; }

    /// <summary>Отображаемое имя варианта.</summary>
    public required string DisplayName { get; set; }

    /// <summary>Email для адресных вариантов. <c>null</c> — вариант без адреса.</summary>
    public string? Email { get; set; }

    /// <summary>Тип варианта разметки.</summary>
    public AssigneeOptionType Type { get; set; }

    /// <summary>
    /// Сколько раз этот вариант выбирали вручную в текущей сессии.
    /// </summary>
    public int SelectionCount { get; set; }

    /// <summary>
    /// Ярлык варианта для ML; пустая строка, если ярлык не определён.
    /// </summary>
    public string MlLabel => Type switch
    {
        AssigneeOptionType.Employee when UserId.HasValue => $"user_{UserId.Value}",
        AssigneeOptionType.NoAssignee => "NO_ASSIGNEE",
        AssigneeOptionType.DoNotRegister => "DO_NOT_REGISTER",
        AssigneeOptionType.Spam => "SPAM",
        _ => string.Empty
    };
}
