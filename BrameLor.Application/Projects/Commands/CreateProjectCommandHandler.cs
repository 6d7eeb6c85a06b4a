/*
 * Creates a project and then sets up what belongs to it, in four steps that Handle runs in order:
 * save the project row, add the current user as an Owner member, create and announce a root
 * virtual folder, and create a group chat linked to the project. Each step after the first runs in
 * its own try block, and only the folder step rethrows; a failed member or chat step is logged and
 * the new project id is still returned. Each step saves on its own, so work from earlier steps
 * stays persisted when a later step throws. Any exception that escapes is rewrapped by the outer
 * catch into an InvalidOperationException that carries the type and message of the error and of
 * its inner error.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Commands.CreateGroupChat;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Projects.Commands;

public class CreateProjectCommandHandler : IRequestHandler<CreateProjectCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateProjectCommandHandler> _logger;
    private readonly IMediator _mediator;
    private readonly ICurrentUserService _currentUserService;
    private readonly IVFSNotificationService _notificationService;
    private readonly BrameLor.Application.VFS.Common.Interfaces.IVirtualFolderRepository _virtualFolderRepository;

    public CreateProjectCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateProjectCommandHandler> logger,
        IMediator mediator,
        ICurrentUserService currentUserService,
        IVFSNotificationService notificationService,
        BrameLor.Application.VFS.Common.Interfaces.IVirtualFolderRepository virtualFolderRepository)
    {
        _context = context;
        _logger = logger;
        _mediator = mediator;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
        _virtualFolderRepository = virtualFolderRepository;
    }

    /// <summary>
    /// Returns the id generated below for the project. That id is fixed in memory before the first
    /// save, so the member, folder and chat steps can all refer to it.
    /// </summary>
    public async Task<Guid> Handle(CreateProjectCommand request, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Создание нового проекта: {ProjectName}, менеджер: {ManagerId}",
                request.Name, request.ManagerId);

            var project = new Project
            {
                Id = Guid.NewGuid(),
                Name = request.Name,
                Description = request.Description,
                ManagerId = request.ManagerId,
                CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
            };

            _context.Projects.Add(project);
            // The project is saved before anything else because the member, folder and chat
            // records all point at project.Id. From here on the project exists in the database
            // even if a later step fails.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Проект успешно создан: ID={ProjectId}, Name={ProjectName}",
                project.Id, project.Name);

            // ✅ Добавляем создателя проекта как владельца (Owner) в ProjectMembers
            try
            {
                // A missing user id is not an error in this step: it only logs a warning, and the
                // project is left without an owner member.
                var currentUserId = _currentUserService.UserId;
                if (currentUserId.HasValue)
                {
                    _logger.LogInformation("👤 Добавление создателя проекта как владельца: UserId={UserId}, ProjectId={ProjectId}",
                        currentUserId.Value, project.Id);

                    // FirstAsync throws when no role has exactly this name. That exception reaches
                    // the catch below, so the project is kept without an owner member.
                    var adminRole = await _context.Roles
                        .FirstAsync(r => r.Name == "Админ", cancellationToken);

                    // The creator gets the text role "Owner" together with the id of the role row
                    // found above.
                    var projectMember = new ProjectMember
                    {
                        ProjectId = project.Id,
                        UserId = currentUserId.Value,
                        Role = "Owner",
                        RoleId = adminRole.Id
                    };

                    _context.ProjectMembers.Add(projectMember);
                    // This is a separate save from the project's, so a failure here leaves the
                    // project row in place.
                    await _context.SaveChangesAsync(cancellationToken);

                    _logger.LogInformation("✅ Создатель проекта успешно добавлен как владелец: UserId={UserId}, Role=Owner",
                        currentUserId.Value);
                }
                else
                {
                    _logger.LogWarning("⚠️ Не удалось определить текущего пользователя для добавления как владельца проекта");
                }
            }
            catch (Exception roleEx)
            {
                // The error is logged and swallowed, so creation goes on to the folder step.
                _logger.LogError(roleEx, "❌ Ошибка при добавлении создателя проекта как владельца: ProjectId={ProjectId}",
                    project.Id);
                _logger.LogWarning("⚠️ Проект создан, но создатель не добавлен как владелец. Это может вызвать проблемы с правами доступа к папкам проекта.");
            }

            // ✅ Создаём папку проекта в виртуальном диске
            try
            {
                _logger.LogInformation("🗂️ Начинаем создание папки проекта в virtual_folders: ProjectName={ProjectName}, ProjectId={ProjectId}",
                    project.Name, project.Id);

                // Получаем ID текущего пользователя
                var createdById = _currentUserService.UserId;
                // Unlike the member and chat steps, a missing user here throws, and the catch
                // below turns that into a failure of the whole command.
                if (createdById == null)
                {
                    _logger.LogError("❌ Текущий пользователь не определен при создании папки проекта: ProjectId={ProjectId}", project.Id);
                    throw new UnauthorizedAccessException("Пользователь не авторизован");
                }

                // Создаем папку проекта в таблице virtual_folders (попадет на диск B)
                var projectFolder = new VirtualFolder
                {
                    Id = Guid.NewGuid(),
                    ProjectId = project.Id,
                    Name = project.Name,
                    Path = $"/{project.Name}",
                    ParentFolderId = null, // Это корневая папка проекта в иерархии диска
                    Description = $"Корневая папка проекта {project.Name}",
                    CreatedById = createdById.Value,
                    CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
                };

                // Path is a slash followed by the project name, with no parent folder; for
                // example, a project named Alpha gets /Alpha. The same path string is passed to
                // the change notification below.
                await _virtualFolderRepository.CreateAsync(projectFolder, cancellationToken);

                _logger.LogInformation("✅ Папка проекта успешно создана в virtual_folders: ProjectId={ProjectId}, FolderId={FolderId}, Path={Path}",
                    project.Id, projectFolder.Id, projectFolder.Path);

                _logger.LogInformation("📁 Папка проекта должна появиться в Windows Explorer на диске B: как '{ProjectName}'", project.Name);

                // Отправляем уведомление о новой VFS папке
                await _notificationService.NotifyVFSChangedAsync(
                    projectFolder.Path,
                    "Created",
                    isDirectory: true,
                    cancellationToken: cancellationToken);
            }
            catch (Exception vfsEx)
            {
                // Any error from building, storing or announcing the folder ends up here. It is
                // logged with its inner error and then rethrown, which is the only way a step
                // after the first save can make the command fail.
                _logger.LogError(vfsEx, "❌ Критическая ошибка при создании папки проекта в виртуальном диске: ProjectId={ProjectId}, ProjectName={ProjectName}",
                    project.Id, project.Name);

                // Дополнительное логирование для диагностики
                _logger.LogError("🔍 Подробности ошибки: {ExceptionType}, {Message}",
                    vfsEx.GetType().Name, vfsEx.Message);

                if (vfsEx.InnerException != null)
                {
                    _logger.LogError("🔍 Внутренняя ошибка: {InnerExceptionType}, {InnerMessage}",
                        vfsEx.InnerException.GetType().Name, vfsEx.InnerException.Message);
                }

                // Формируем детальное описание ошибки
                var detailedMessage = $"Ошибка создания VFS папки для проекта '{project.Name}': {vfsEx.GetType().Name}: {vfsEx.Message}";
                // The inner exception is appended only when one exists, so a single-level error
                // gives a message with just the outer type and text.
                if (vfsEx.InnerException != null)
                {
                    detailedMessage += $" | InnerException: {vfsEx.InnerException.GetType().Name}: {vfsEx.InnerException.Message}";
                }

                _logger.LogError("🚨 ВРЕМЕННАЯ ОТЛАДКА: Прерываем создание проекта из-за ошибки VFS: {Message}", detailedMessage);

                // ❌ ПРЕРЫВАЕМ ВЫПОЛНЕНИЕ при ошибке создания VFS папки
                throw new InvalidOperationException(detailedMessage, vfsEx);
            }

            // ✅ Создаём чат проекта через MediatR (с RelatedEntityId = ProjectId)
            try
            {
                var currentUserId = _currentUserService.UserId;
                if (currentUserId.HasValue)
                {
                    _logger.LogInformation("💬 Создание чата для проекта {ProjectId}: {ProjectName}", project.Id, project.Name);

                    // The chat takes the project name and is linked through the type "Project" and
                    // the project id. Only the creator is listed as a member.
                    var createChatCommand = new CreateGroupChatCommand
                    {
                        Name = project.Name,
                        RelatedEntityType = "Project",
                        RelatedEntityId = project.Id,
                        MemberUserIds = new List<long> { currentUserId.Value }
                    };

                    var chat = await _mediator.Send(createChatCommand, cancellationToken);

                    _logger.LogInformation("✅ Чат {ChatId} создан для проекта {ProjectId}: {ProjectName}",
                        chat.Id, project.Id, project.Name);
                }
                else
                {
                    _logger.LogWarning("⚠️ Не удалось определить текущего пользователя для создания чата проекта");
                }
            }
            catch (Exception chatEx)
            {
                // A chat failure is logged only, and the project id is still returned.
                _logger.LogError(chatEx, "❌ Ошибка при создании чата для проекта {ProjectId}", project.Id);
            }

            return project.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании проекта: {ProjectName}", request.Name);
            // Расширяем сообщение об ошибке
            var message = $"Ошибка при создании проекта '{request.Name}': {ex.GetType().Name}: {ex.Message}";
            if (ex.InnerException != null)
            {
                message += $" | InnerException: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}";
            }
            // The original exception is kept as the inner exception, so the full chain stays
            // available to the caller.
            throw new InvalidOperationException(message, ex);
        }
    }

}
