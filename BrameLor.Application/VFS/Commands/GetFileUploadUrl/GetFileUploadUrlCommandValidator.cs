/*
 * Checks a GetFileUploadUrlCommand before it is handled, with every rule declared once in the
 * constructor; each check carries its own message, and optional fields are checked only when they
 * hold a value.
 */
using FluentValidation;

namespace BrameLor.Application.VFS.Commands.GetFileUploadUrl;

/// <summary>
/// Валидатор для команды получения URL для загрузки файла
/// </summary>
public class GetFileUploadUrlCommandValidator : AbstractValidator<GetFileUploadUrlCommand>
{
    public GetFileUploadUrlCommandValidator()
    {
        // A path such as "docs/" fails the last check, because its file name is empty; any "..",
        // even inside "a..b.txt", is rejected.
        RuleFor(x => x.Path)
            .NotEmpty()
            .WithMessage("Путь к файлу не может быть пустым")
            .MaximumLength(2000)
            .WithMessage("Путь к файлу не может превышать 2000 символов")
            .Must(path => !path.Contains(".."))
            .WithMessage("Путь к файлу не может содержать '..' для безопасности")
            .Must(path => !string.IsNullOrEmpty(Path.GetFileName(path)))
            .WithMessage("Путь должен содержать имя файла");

        RuleFor(x => x.ProjectId)
            .NotEmpty()
            .WithMessage("ID проекта обязателен");

        // The When condition covers both bounds, so a null size skips them; the upper bound is
        // 10,737,418,240 bytes.
        RuleFor(x => x.ExpectedSizeBytes)
            .GreaterThan(0)
            .WithMessage("Ожидаемый размер файла должен быть положительным")
            .LessThanOrEqualTo(10L * 1024 * 1024 * 1024) // 10 GB
            .WithMessage("Ожидаемый размер файла не может превышать 10GB")
            .When(x => x.ExpectedSizeBytes.HasValue);

        RuleFor(x => x.MimeType)
            .MaximumLength(100)
            .WithMessage("MIME тип не может превышать 100 символов")
            .When(x => !string.IsNullOrEmpty(x.MimeType));

        RuleFor(x => x.Description)
            .MaximumLength(1000)
            .WithMessage("Описание файла не может превышать 1000 символов")
            .When(x => !string.IsNullOrEmpty(x.Description));

        // The allowed range excludes zero and includes exactly seven days; the default of one hour
        // passes.
        RuleFor(x => x.ExpirationTime)
            .GreaterThan(TimeSpan.Zero)
            .WithMessage("Время жизни ссылки должно быть положительным")
            .LessThanOrEqualTo(TimeSpan.FromDays(7))
            .WithMessage("Время жизни ссылки не может превышать 7 дней");
    }
}
