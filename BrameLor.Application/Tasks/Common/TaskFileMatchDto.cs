/*
 * Flat result shape for a task found by a file name, pairing task and project identity with the
 * matched file's ID, name, virtual path and attach time; it holds no logic.
 */
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// DTO для результата поиска задачи по имени файла
/// </summary>
public class TaskFileMatchDto
{
    public Guid TaskId { get; set; }
    public string? TaskReadableId { get; set; }
    public string TaskTitle { get; set; } = string.Empty;
    public Guid ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public Guid FileId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? VirtualPath { get; set; }
    public DateTime AttachedAt { get; set; }
}
