namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Публичный провайдер «белого списка» расширений загружаемых файлов.
/// Источник истины — конфигурация <c>FileUploadSettings:AllowedExtensions</c>.
/// </summary>
public interface IAllowedExtensionsProvider
{
    /// <summary>Метод проверяет, разрешён ли файл по фиксированному белому списку расширений.</summary>
    /// <param name="extension">Расширение или имя файла (например, <c>Report.pdf</c> или <c>.pdf</c>).</param>
    /// <returns>True, если расширение входит в список; иначе false.</returns>
    bool IsAllowed(string extension);

    /// <summary>Метод возвращает коллекцию разрешённых расширений (без дубликатов, в исходном порядке).</summary>
    IReadOnlyCollection<string> GetAllowed();

    /// <summary>Метод возвращает CSV-представление списка разрешённых расширений (как в БД <c>MaxFileSizes.AllowedExtensions</c>).</summary>
    string GetCsv();
}
