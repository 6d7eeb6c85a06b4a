using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Обработчик команды для назначения группы на задачу
/// 
/// ЗАДАЧА:
/// 1. Получить задачу по taskId - если не найдена → NotFoundException("TaskEntity", taskId)
/// 2. Получить группу по groupId - если не найдена → NotFoundException("UserGroup", groupId)
/// 3. Создать запись TaskGroupAssignment
/// 4. Сохранить в БД
/// 
/// ВАЖНО:
/// - Не проверяет права (пользователь уже авторизован через фильтр)
/// - Повторное назначение ничего не меняет (операция просто завершается)
/// - Логирует операцию
/// </summary>
public class AssignGroupToTaskCommandHandler : IRequestHandler<AssignGroupToTaskCommand>
{
    /// <summary>
    /// Context used for both the existence checks and the insert of the new assignment.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AssignGroupToTaskCommandHandler> _logger;

    public AssignGroupToTaskCommandHandler(
        IApplicationDbContext context,
        ILogger<AssignGroupToTaskCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// ГЛАВНЫЙ МЕТОД: выполняет назначение группы
    /// </summary>
    public async System.Threading.Tasks.Task Handle(AssignGroupToTaskCommand request, CancellationToken cancellationToken)
    {
        // Logged before any lookup, so every request leaves a start entry even when it later fails
        // with NotFoundException.
        _logger.LogInformation("📝 Начинаем назначение группы {GroupId} на задачу {TaskId}", 
            request.GroupId, request.TaskId);

        // ====================================================================
        // ЭТАП 1: ПРОВЕРЯЕМ, ЧТО ЗАДАЧА СУЩЕСТВУЕТ
        // ====================================================================
        // Ищем в БД задачу с указанным ID без отслеживания.
        // FirstOrDefaultAsync возвращает null если ничего не найдено.

        var task = await _context.Tasks
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken);

        // The task is checked before the group, so when both are missing the caller sees the
        // TaskEntity error.
        if (task == null)
        {
            // Задачи нет - кидаем исключение в NotFoundException.
            _logger.LogWarning("⚠️ Задача с ID {TaskId} не найдена", request.TaskId);
            throw new NotFoundException("TaskEntity", request.TaskId);
        }

        // ====================================================================
        // ЭТАП 2: ПРОВЕРЯЕМ, ЧТО ГРУППА СУЩЕСТВУЕТ
        // ====================================================================
        // Ищем в БД группу с указанным ID без отслеживания.

        var group = await _context.UserGroups
            .AsNoTracking()
            .Include(g => g.Members) // сразу загружаем участников для логов
            .FirstOrDefaultAsync(g => g.Id == request.GroupId, cancellationToken);

        // Members were loaded with Include only so the success log can report how many users
        // received the task.
        if (group == null)
        {
            // Группы нет - кидаем исключение.
            _logger.LogWarning("⚠️ Группа с ID {GroupId} не найдена", request.GroupId);
            throw new NotFoundException("UserGroup", request.GroupId);
        }

        // ====================================================================
        // ЭТАП 3: ПРОВЕРЯЕМ, НЕТ ЛИ УЖЕ НАЗНАЧЕНИЯ
        // ====================================================================
        // Чтобы избежать дублирования, проверяем, нет ли уже связи task-group

        var existingAssignment = await _context.TaskGroupAssignments
            .AsNoTracking()
            .FirstOrDefaultAsync(tga => 
                tga.TaskId == request.TaskId && 
                tga.UserGroupId == request.GroupId,
                cancellationToken);

        // A repeat assignment of the same group to the same task returns without error and without
        // writing, so calling twice leaves one row.
        if (existingAssignment != null)
        {
            // Уже назначена - логируем и выходим (ничего не делаем).
            _logger.LogInformation("ℹ️ Группа {GroupId} уже назначена на задачу {TaskId}", 
                request.GroupId, request.TaskId);
            // No SaveChangesAsync runs on this path, so the database is untouched.
            return;
        }

        // ====================================================================
        // ЭТАП 4: СОЗДАЕМ НОВОЕ НАЗНАЧЕНИЕ
        // ====================================================================
        // Всё ОК - создаём связь и сохраняем

        var assignment = new TaskGroupAssignment
        {
            Id = Guid.NewGuid(),
            TaskId = request.TaskId,
            UserGroupId = request.GroupId,
            AssignedAt = DateTime.UtcNow
        };

        // добавляем в контекст
        _context.TaskGroupAssignments.Add(assignment);

        // сохраняем в БД
        await _context.SaveChangesAsync(cancellationToken);

        // логируем успех
        _logger.LogInformation("✅ Группа {GroupId} ({GroupName}) успешно назначена " +
            "на задачу {TaskId} ({TaskTitle}). Задачу получили {MemberCount} пользователей",
            request.GroupId, group.Name, 
            request.TaskId, task.Title,
            group.Members.Count);
    }
}
