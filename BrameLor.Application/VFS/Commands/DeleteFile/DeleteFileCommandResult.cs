using System;
using System.Collections.Generic;

namespace BrameLor.Application.VFS.Commands.DeleteFile
{
    /// <summary>
    /// Результат выполнения команды DeleteFileCommand
    /// </summary>
    public class DeleteFileCommandResult
    {
        /// <summary>
        /// ID удаленного файла/папки
        /// </summary>
        public Guid FileId { get; init; }

        /// <summary>
        /// Был ли удален как папка
        /// </summary>
        public bool WasDirectory { get; init; }

        /// <summary>
        /// Количество удаленных файлов
        /// </summary>
        public int DeletedFilesCount { get; init; }

        /// <summary>
        /// Количество удаленных папок
        /// </summary>
        public int DeletedDirectoriesCount { get; init; }

        /// <summary>
        /// Общий размер удаленных файлов в байтах
        /// </summary>
        public long TotalDeletedBytes { get; init; }

        /// <summary>
        /// Путь к удаленному файлу/папке
        /// </summary>
        public string DeletedPath { get; init; } = string.Empty;

        /// <summary>
        /// Список всех удаленных путей
        /// </summary>
        public List<string> DeletedPaths { get; init; } = new();

        /// <summary>
        /// Время удаления
        /// </summary>
        public DateTime DeletedAt { get; init; }

        /// <summary>
        /// Указывает, было ли выполнено мягкое удаление
        /// </summary>
        public bool IsSoftDelete { get; init; }

        /// <summary>
        /// Предупреждения, возникшие при удалении
        /// </summary>
        public List<string> Warnings { get; init; } = new();

        /// <summary>
        /// Сообщение о результате операции
        /// </summary>
        public string Message { get; init; } = string.Empty;
    }

    /// <summary>
    /// Информация об удалении
    /// </summary>
    public class DeletedItemInfo
    {
        /// <summary>
        /// ID элемента
        /// </summary>
        public Guid Id { get; init; }

        /// <summary>
        /// Путь к элементу
        /// </summary>
        public string Path { get; init; } = string.Empty;

        /// <summary>
        /// Тип элемента (файл или папка)
        /// </summary>
        public DeletedItemType Type { get; init; }

        /// <summary>
        /// Размер в байтах
        /// </summary>
        public long Size { get; init; }

        /// <summary>
        /// Был ли заблокирован элемент
        /// </summary>
        public bool WasLocked { get; init; }

        /// <summary>
        /// Количество версий у файла
        /// </summary>
        public int VersionCount { get; init; }
    }
}
