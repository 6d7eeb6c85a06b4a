using System;
using System.Collections.Generic;
using System.Linq;

namespace BrameLor.Application.Common.Exceptions;

/// <summary>
/// Исключение, выбрасываемое когда попытка загрузки файла с недопустимым расширением. Используется для отображения пользователю понятного сообщения
/// о недопустимом расширении файла.
/// </summary>
public class FileExtensionNotAllowedException : Exception
{
    /// <summary>
    /// Расширение файла, которое вызвало ошибку.
    /// </summary>
    public string Extension { get; }

    /// <summary>
    /// Имя файла, с которым пытались работать.
    /// </summary>
    public string? FileName { get; }

    /// <summary>
    /// Разрешённые расширения.
    /// </summary>
    public IReadOnlyCollection<string>? AllowedExtensions { get; }

    /// <summary>
    /// Создать исключение с указанием расширения.
    /// </summary>
    /// <param name="extension">Расширение файла.</param>
    public FileExtensionNotAllowedException(string extension)
        : base($"Расширение файла '{extension}' не разрешено для загрузки на сервер")
    {
        // FileName and AllowedExtensions stay null with this overload.
        Extension = extension;
    }

    /// <summary>
    /// Создать исключение с указанием расширения и имени файла.
    /// </summary>
    /// <param name="extension">Расширение файла.</param>
    /// <param name="fileName">Имя файла.</param>
    public FileExtensionNotAllowedException(string extension, string fileName)
        : base($"Расширение файла '{extension}' не разрешено для загрузки на сервер. Файл: {fileName}")
    {
        Extension = extension;
        // AllowedExtensions stays null with this overload.
        FileName = fileName;
    }

    /// <summary>
    /// Создать исключение с указанием расширения, имени файла и разрешённых расширений.
    /// </summary>
    /// <param name="extension">Расширение файла.</param>
    /// <param name="fileName">Имя файла.</param>
    /// <param name="allowedExtensions">Разрешённые расширения.</param>
    public FileExtensionNotAllowedException(string extension, string fileName, IEnumerable<string> allowedExtensions)
        : base($"Расширение файла '{extension}' не разрешено для загрузки на сервер. Файл: {fileName}. Разрешённые расширения: {string.Join(", ", allowedExtensions)}")
    {
        Extension = extension;
        FileName = fileName;
        // The sequence is copied into a list, so later changes to the caller's collection do not
        // show here. It is enumerated twice, once by the message above and once here.
        AllowedExtensions = allowedExtensions.ToList().AsReadOnly();
    }
}
