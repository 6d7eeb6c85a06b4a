using System;
using System.Collections.Generic;
using System.IO;
using FileVersion = BrameLor.Domain.Entities.FileVersion;
using FileLock = BrameLor.Domain.Entities.FileLock;
using FilePermission = BrameLor.Domain.Entities.FilePermission;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.VFS.Queries.GetFileTree;

namespace BrameLor.Application.VFS.Queries.GetFileMetadata;

/// <summary>
/// Запрос на получение метаданных файла
/// </summary>
public class GetFileMetadataQuery : IRequest<GetFileMetadataQueryResult>
{
    /// <summary>
    /// Путь к файлу или папке
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Включить информацию о версиях
    /// </summary>
    public bool IncludeVersions { get; init; } = true;

    /// <summary>
    /// Включить информацию о разрешениях
    /// </summary>
    public bool IncludePermissions { get; init; } = true;

    /// <summary>
    /// Включить информацию о блокировках
    /// </summary>
    public bool IncludeLockInfo { get; init; } = true;

    /// <summary>
    /// Максимальное количество версий для включения
    /// </summary>
    public int MaxVersions { get; init; } = 50;
}

/// <summary>
/// Результат запроса метаданных файла
/// </summary>
public class GetFileMetadataQueryResult
{
    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Имя файла
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Полный путь к файлу
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Размер файла в байтах
    /// </summary>
    public long Size { get; init; }

    /// <summary>
    /// Хеш файла
    /// </summary>
    public string? Hash { get; init; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Дата последнего изменения
    /// </summary>
    public DateTime LastModifiedAt { get; init; }

    /// <summary>
    /// Создатель
    /// </summary>
    public string? CreatedBy { get; init; }

    /// <summary>
    /// ID проекта
    /// </summary>
    public Guid? ProjectId { get; init; }

    /// <summary>
    /// Название проекта
    /// </summary>
    public string? ProjectName { get; init; }

    /// <summary>
    /// Атрибуты файла
    /// </summary>
    public FileAttributes Attributes { get; init; }

    /// <summary>
    /// Является ли это папкой
    /// </summary>
    public bool IsDirectory { get; init; }

    /// <summary>
    /// Информация о блокировке
    /// </summary>
    public FileLockInfo? Lock { get; init; }

    /// <summary>
    /// Права доступа
    /// </summary>
    public FilePermissionInfo? Permissions { get; init; }

    /// <summary>
    /// Версии файла
    /// </summary>
    public List<FileVersionInfo> Versions { get; init; } = [];

    /// <summary>
    /// Статистика использования
    /// </summary>
    public FileUsageStats? UsageStats { get; init; }

    /// <summary>
    /// MIME-тип файла
    /// </summary>
    public string? MimeType { get; init; }

    /// <summary>
    /// Расширенные метаданные
    /// </summary>
    public Dictionary<string, object>? ExtendedMetadata { get; init; }
}

/// <summary>
/// Информация о блокировке файла
/// </summary>
public class FileLockInfo
{
    /// <summary>
    /// ID пользователя, который заблокировал файл
    /// </summary>
    public long UserId { get; init; }

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string UserName { get; init; } = string.Empty;

    /// <summary>
    /// Дата блокировки
    /// </summary>
    public DateTime LockedAt { get; init; }

    /// <summary>
    /// Имя машины
    /// </summary>
    public string? MachineName { get; init; }

    /// <summary>
    /// Последний heartbeat
    /// </summary>
    public DateTime? LastHeartbeat { get; init; }

    /// <summary>
    /// Комментарий
    /// </summary>
    public string? Comment { get; init; }

    /// <summary>
    /// Истекшая блокировка
    /// </summary>
    public bool IsExpired { get; init; }

    /// <summary>
    /// Дата истечения
    /// </summary>
    public DateTime? ExpiresAt { get; init; }
}

/// <summary>
/// Информация о версии файла
/// </summary>
public class FileVersionInfo
{
    /// <summary>
    /// Идентификатор версии
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Номер версии
    /// </summary>
    public int VersionNumber { get; init; }

    /// <summary>
    /// Размер версии
    /// </summary>
    public long Size { get; init; }

    /// <summary>
    /// Хеш версии
    /// </summary>
    public string? Hash { get; init; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Автор версии
    /// </summary>
    public string? CreatedBy { get; init; }

    /// <summary>
    /// Описание изменений
    /// </summary>
    public string? ChangeDescription { get; init; }

    /// <summary>
    /// Является ли версией основной
    /// </summary>
    public bool IsMajorVersion { get; init; }

    /// <summary>
    /// Размер дельты (для delta-compression)
    /// </summary>
    public long? DeltaSize { get; init; }

    /// <summary>
    /// Расположение в хранилище
    /// </summary>
    public string? StorageLocation { get; init; }

    /// <summary>
    /// Доступность версии
    /// </summary>
    public bool IsAvailable { get; init; }
}

/// <summary>
/// Информация о разрешениях файла
/// </summary>
public class FilePermissionInfo
{
    /// <summary>
    /// Может ли пользователь читать
    /// </summary>
    public bool CanRead { get; init; }

    /// <summary>
    /// Может ли пользователь редактировать
    /// </summary>
    public bool CanWrite { get; init; }

    /// <summary>
    /// Может ли пользователь удалять
    /// </summary>
    public bool CanDelete { get; init; }

    /// <summary>
    /// Может ли пользователь управлять правами
    /// </summary>
    public bool CanManagePermissions { get; init; }

    /// <summary>
    /// Может ли пользователь блокировать
    /// </summary>
    public bool CanLock { get; init; }

    /// <summary>
    /// Может ли пользователь разблокировать
    /// </summary>
    public bool CanUnlock { get; init; }

    /// <summary>
    /// Может ли пользователь просматривать версии
    /// </summary>
    public bool CanViewVersions { get; init; }

    /// <summary>
    /// Является ли пользователь владельцем
    /// </summary>
    public bool IsOwner { get; init; }

    /// <summary>
    /// Список явных разрешений
    /// </summary>
    public List<ExplicitPermission> ExplicitPermissions { get; set; } = [];
}

/// <summary>
/// Явное разрешение
/// </summary>
public class ExplicitPermission
{
    /// <summary>
    /// Тип субъекта (Role, User)
    /// </summary>
    public string SubjectType { get; init; } = string.Empty;

    /// <summary>
    /// Имя субъекта
    /// </summary>
    public string SubjectName { get; init; } = string.Empty;

    /// <summary>
    /// Тип разрешения
    /// </summary>
    public FilePermissionType PermissionType { get; init; }

    /// <summary>
    /// Дата предоставления
    /// </summary>
    public DateTime GrantedAt { get; init; }

    /// <summary>
    /// Кем предоставлено
    /// </summary>
    public string? GrantedBy { get; init; }
}
