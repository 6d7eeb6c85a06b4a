/*
 * Declares FluentValidation rules for the patch command. Path must be an absolute, slash-rooted
 * virtual path, BaseVersion must be positive, and PatchData must be present and no larger than 500
 * MB. The optional hashes must be 64 hex characters, and ChangeDescription and Metadata are
 * limited in size. The hash, description and metadata rules run only when those values are set, so
 * leaving them out never fails validation.
 */
using FluentValidation;
using System.Linq;

namespace BrameLor.Application.VFS.Commands.UploadFilePatch;

/// <summary>
/// Валидатор для команды применения патча
/// </summary>
public class UploadFilePatchCommandValidator : AbstractValidator<UploadFilePatchCommand>
{
    public UploadFilePatchCommandValidator()
    {
        // Rules run in order; an empty path reports the empty message and also fails
        // BeValidVirtualPath.
        RuleFor(x => x.Path)
            .NotEmpty()
            .WithMessage("Путь к файлу не может быть пустым")
            .MaximumLength(2000)
            .WithMessage("Путь к файлу не может превышать 2000 символов")
            .Must(BeValidVirtualPath)
            .WithMessage("Некорректный виртуальный путь к файлу");

        RuleFor(x => x.BaseVersion)
            .GreaterThan(0)
            .WithMessage("Номер базовой версии должен быть больше 0")
            .LessThanOrEqualTo(int.MaxValue)
            .WithMessage("Номер базовой версии слишком большой");

        // 500 * 1024 * 1024 is 524,288,000 bytes. Null and zero-length arrays are both rejected.
        RuleFor(x => x.PatchData)
            .NotNull()
            .WithMessage("Данные патча не могут быть null")
            .NotEmpty()
            .WithMessage("Данные патча не могут быть пустыми")
            .Must(patchData => patchData == null || patchData.Length > 0)
            .WithMessage("Размер данных патча должен быть больше 0")
            .Must(patchData => patchData == null || patchData.Length <= 500 * 1024 * 1024) // 500MB лимит на патч
            .WithMessage("Размер патча не может превышать 500MB");

        // An empty string skips the rule, matching the handler, which ignores an empty PatchHash.
        RuleFor(x => x.PatchHash)
            .Must(BeValidSha256Hash)
            .WithMessage("Хеш патча должен быть корректным SHA-256 хешем (64 символа в hex формате)")
            .When(x => !string.IsNullOrEmpty(x.PatchHash));

        RuleFor(x => x.ExpectedResultHash)
            .Must(BeValidSha256Hash)
            .WithMessage("Ожидаемый хеш результата должен быть корректным SHA-256 хешем (64 символа в hex формате)")
            .When(x => !string.IsNullOrEmpty(x.ExpectedResultHash));

        RuleFor(x => x.ChangeDescription)
            .MaximumLength(1000)
            .WithMessage("Описание изменений не может превышать 1000 символов")
            .When(x => !string.IsNullOrEmpty(x.ChangeDescription));

        RuleFor(x => x.Metadata)
            .Must(BeValidMetadata)
            .WithMessage("Метаданные патча содержат некорректные данные")
            .When(x => x.Metadata != null);

        // Кросс-полевые проверки
        RuleFor(x => x)
            .Must(HaveReasonablePatchSize)
            .WithMessage("Размер патча должен быть меньше размера файла для эффективности")
            .WithName("PatchSize");
    }

    /// <summary>
    /// Проверяет что путь является корректным виртуальным путем
    /// </summary>
    private static bool BeValidVirtualPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Only '/' counts as a root; a path starting with a backslash or a drive letter is
        // rejected.
        if (!path.StartsWith("/"))
            return false;

        var invalidChars = Path.GetInvalidPathChars();
        if (path.Any(c => invalidChars.Contains(c)))
            return false;

        // Substring tests, so they also reject names like "/a..b" or "/dir./x", not only "." and
        // ".." segments.
        if (path.Contains("..") || path.Contains("./"))
            return false;

        // "/" alone fails here, so the root itself can never be a patch target.
        if (path.EndsWith("/"))
            return false;

        return true;
    }

    /// <summary>
    /// Проверяет что хеш является корректным SHA-256 хешем
    /// </summary>
    private static bool BeValidSha256Hash(string hash)
    {
        if (string.IsNullOrWhiteSpace(hash))
            return false;

        if (hash.Length != 64)
            return false;

        // Both upper and lower case hex letters pass; any other letter or symbol fails.
        return hash.All(c => char.IsLetterOrDigit(c) && "0123456789abcdefABCDEF".Contains(c));
    }

    /// <summary>
    /// Проверяет корректность метаданных
    /// </summary>
    private static bool BeValidMetadata(Dictionary<string, object>? metadata)
    {
        if (metadata == null)
            return false;

        // Up to 50 entries are allowed; 51 fails.
        if (metadata.Count > 50)
            return false;

        foreach (var kvp in metadata)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
                return false;

            if (kvp.Key.Length > 100)
                return false;

            // Only string values are length-checked; other value types pass whatever their size,
            // but a null value fails below.
            if (kvp.Value is string strValue && strValue.Length > 1000)
                return false;

            if (kvp.Value == null)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Проверяет что размер патча разумный
    /// </summary>
    private static bool HaveReasonablePatchSize(UploadFilePatchCommand command)
    {
        // A null PatchData makes the lifted comparison false, so this returns true and leaves the
        // null to the PatchData rule.
        if (command.PatchData?.Length > 500 * 1024 * 1024) // 500MB
            return false;

        return true;
    }
}
