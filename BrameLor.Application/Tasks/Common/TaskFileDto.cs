using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// DTO для отображения файлов в задачах с дополнительной информацией
/// </summary>
public class TaskFileDto
{
    /// <summary>
    /// Record for one file attached to a task, with data captured at the moment it was attached.
    /// </summary>
    public Guid TaskId { get; set; }
    public Guid FileId { get; set; }
    
    /// <summary>
    /// Исходное имя файла в момент прикрепления (сохраняется для истории)
    /// </summary>
    public string FileName { get; set; } = "";
    
    /// <summary>
    /// Виртуальный путь к файлу на момент прикрепления (сохраняется для истории)
    /// </summary>
    public string VirtualPath { get; set; } = "";
    
    /// <summary>
    /// Размер файла
    /// </summary>
    public long FileSize { get; set; }
    
    /// <summary>
    /// Дата изменения исходного файла
    /// </summary>
    public DateTime? FileModifiedAt { get; set; }
    
    /// <summary>
    /// MIME-тип файла (может быть null)
    /// </summary>
    public string? MimeType { get; set; }
    
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to "Attachment" when the attachment type is not set.
    /// </summary>
    public string AttachmentType { get; set; } = "Attachment";
    public long AttachedById { get; set; }
    public string AttachedByName { get; set; } = "";
    public DateTime AttachedAt { get; set; }
    /// <summary>
    /// Null when no specific file version was recorded at attachment time.
    /// </summary>
    public int? AttachedVersionNumber { get; set; }
    public bool IsRequired { get; set; }
}
