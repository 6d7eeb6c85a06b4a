using System;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// DataTransferObject для уведомления об изменении файлов в задаче
/// </summary>
public class TaskFileChangedNotificationDto
{
    /// <summary>
    /// Allowed ChangeType values; clients compare against these exact strings.
    /// </summary>
    public const string ChangeTypeAttached = "Attached";
    public const string ChangeTypeDetached = "Detached";

    /// <summary>
    /// Тип изменения: "Attached" или "Detached"
    /// </summary>
    public string ChangeType { get; set; } = string.Empty;
    
    /// <summary>
    /// ID задачи
    /// </summary>
    public Guid TaskId { get; set; }
    
    /// <summary>
    /// ID проекта
    /// </summary>
    public Guid ProjectId { get; set; }
    
    /// <summary>
    /// ID файла
    /// </summary>
    public Guid FileId { get; set; }
    
    /// <summary>
    /// Имя файла
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    
    /// <summary>
    /// Виртуальный путь файла
    /// </summary>
    public string? VirtualPath { get; set; }
    
    /// <summary>
    /// Читаемый ID задачи
    /// </summary>
    public string? TaskReadableId { get; set; }
    
    /// <summary>
    /// Название проекта (может быть null, если проект не найден)
    /// </summary>
    public string? ProjectName { get; set; }
    
    /// <summary>
    /// Название задачи
    /// </summary>
    public string TaskTitle { get; set; } = string.Empty;
    
    /// <summary>
    /// Дата прикрепления файла (только для Attached)
    /// </summary>
    public DateTime? AttachedAt { get; set; }
    
    /// <summary>
    /// Общее количество файлов в задаче
    /// </summary>
    public int TotalFilesCount { get; set; }
    
    /// <summary>
    /// Количество новых/непросмотренных файлов
    /// </summary>
    public int UnreadFilesCount { get; set; }
}
