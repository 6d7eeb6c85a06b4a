/*
 * Rejects download-link queries that have an empty path, a path over 2000 characters or containing
 * "..", a non-positive version, or a lifetime outside zero (exclusive) to seven days (inclusive).
 */
using FluentValidation;

namespace BrameLor.Application.VFS.Queries.GetFileDownloadUrl;

/// <summary>
/// Валидатор для запроса получения ссылки для скачивания файла
/// </summary>
public class GetFileDownloadUrlQueryValidator : AbstractValidator<GetFileDownloadUrlQuery>
{
    public GetFileDownloadUrlQueryValidator()
    {
        RuleFor(x => x.Path)
            .NotEmpty()
            .WithMessage("Путь к файлу не может быть пустым")
            .MaximumLength(2000)
            .WithMessage("Путь к файлу не может превышать 2000 символов")
            .Must(path => !path.Contains(".."))
            .WithMessage("Путь к файлу не может содержать '..' для безопасности");

        // A null version skips this rule.
        RuleFor(x => x.Version)
            .GreaterThan(0)
            .When(x => x.Version.HasValue)
            .WithMessage("Номер версии должен быть положительным числом");

        // One message covers both bounds, so a zero lifetime and an eight-day lifetime get the
        // same text.
        RuleFor(x => x.ExpirationTime)
            .GreaterThan(TimeSpan.Zero)
            .LessThanOrEqualTo(TimeSpan.FromDays(7))
            .WithMessage("Время жизни ссылки должно быть положительным и не превышать 7 дней");
    }
}
