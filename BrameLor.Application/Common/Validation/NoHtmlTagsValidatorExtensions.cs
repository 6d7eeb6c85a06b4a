using FluentValidation;

namespace BrameLor.Application.Common.Validation;

/// <summary>
/// Расширения FluentValidation для общей защиты от HTML‑injection.
/// Простой детектор угловых скобок (< или >) — для текстовых полей.
/// </summary>
public static class NoHtmlTagsValidatorExtensions
{
    /// <summary>
    /// Проверяет, что строка не содержит потенциальные HTML‑теги.
    /// Детектор — простые угловые скобки < и >.
    /// </summary>
    public static IRuleBuilderOptions<T, string> NoHtmlTags<T>(this IRuleBuilder<T, string> ruleBuilder)
    {
        // Null and empty strings pass; combine with NotEmpty where a value is required.
        return ruleBuilder
            .Must(value => !ContainsHtmlLikeContent(value))
            .WithMessage("Поле не должно содержать HTML‑теги или потенциально опасный HTML‑код.");
    }

    private static bool ContainsHtmlLikeContent(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Простая эвристика: ищем угловые скобки
        return value.Contains('<') || value.Contains('>');
    }
}
