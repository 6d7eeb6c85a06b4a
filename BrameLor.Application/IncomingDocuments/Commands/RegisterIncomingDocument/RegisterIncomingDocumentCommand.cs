/*
 * Registers an incoming mail as a document with a yearly sequential registration number and
 * returns its identifiers. The validator checks the sender address and field lengths, that the
 * MessageId is not yet stored, and that any given assignee is an active user. The handler requires
 * a signed-in user and rejects an existing MessageId. Then, under a shared lock, it counts this
 * year's documents, builds the next number, saves the entity and maps it to a DTO. Counting and
 * saving stay inside the lock so each count includes every earlier save.
 */
namespace BrameLor.Application.IncomingDocuments.Commands.RegisterIncomingDocument;

using BrameLor.Application.IncomingDocuments.Common;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// Команда на регистрацию входящего документа (из письма).
/// Генерирует регистрационный номер.
/// </summary>
public record RegisterIncomingDocumentCommand(
    string SenderEmail,
    string Subject,
    string? BodyPreview,
    string MessageId,
    DateTime ReceivedAt,
    long? AssigneeId) : IRequest<IncomingDocumentDto>;

/// <summary>
/// Обработчик команды на регистрацию входящего документа.
/// </summary>
public class RegisterIncomingDocumentCommandHandler : IRequestHandler<RegisterIncomingDocumentCommand, IncomingDocumentDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<RegisterIncomingDocumentCommandHandler> _logger;

    // One registration at a time counts and saves, so no two get the same number.
    private static readonly SemaphoreSlim RegistrationLock = new(1, 1);

    public RegisterIncomingDocumentCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<RegisterIncomingDocumentCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<IncomingDocumentDto> Handle(
        RegisterIncomingDocumentCommand request,
        CancellationToken cancellationToken)
    {
        // Fails before any database access when there is no current user; otherwise the id becomes
        // RegisteredById.
        var userId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован.");

        // Проверяем, нет ли уже документа с таким MessageId (на случай, если дедупликация сработала не во время)
        var existingExists = await _context.IncomingDocuments
            .AnyAsync(d => d.MessageId == request.MessageId, cancellationToken);

        // Refuses a duplicate MessageId with an exception, independent of the validator's same
        // test.
        if (existingExists)
        {
            throw new InvalidOperationException(
                $"Документ с MessageId '{request.MessageId}' уже зарегистрирован.");
        }

        // WaitAsync sits outside the try so that a wait cancelled by the token throws without
        // reaching the finally, which would otherwise release a slot never taken.
        await RegistrationLock.WaitAsync(cancellationToken);
        try
        {
            // Генерируем регистрационный номер: ВХ-00001/2026
            var currentYear = DateTime.UtcNow.Year;
            // Counts by the UTC year, the same clock used for RegisteredAt below, so the count and
            // the stored date agree on the year.
            var registrationCount = await _context.IncomingDocuments
                .Where(d => d.RegisteredAt.Year == currentYear)
                .CountAsync(cancellationToken);

            // D5 pads to at least five digits: with 41 documents already registered this year the
            // number starts ВХ-00042, and past 99999 it grows to six digits.
            var registrationNumber = $"ВХ-{(registrationCount + 1):D5}/{currentYear}";

            _logger.LogInformation(
                "Регистрация входящего документа: {RegNumber}, отправитель: {Sender}, тема: {Subject}",
                registrationNumber, request.SenderEmail, request.Subject);

            // BodyPreview keeps only its first 500 characters, so a 700-character preview keeps
            // 500. A null preview stays null because the lifted comparison is false. Status starts
            // as Registered.
            var document = new IncomingDocument
            {
                RegistrationNumber = registrationNumber,
                SenderEmail = request.SenderEmail,
                Subject = request.Subject,
                BodyPreview = request.BodyPreview?.Length > 500
                    ? request.BodyPreview[..500]
                    : request.BodyPreview,
                MessageId = request.MessageId,
                ReceivedAt = request.ReceivedAt,
                RegisteredAt = DateTime.UtcNow,
                RegisteredById = userId,
                AssigneeId = request.AssigneeId,
                Status = "Registered"
            };

            _context.IncomingDocuments.Add(document);
            // After saving, the entity's generated Id is available for the log and the DTO.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Входящий документ зарегистрирован: Id={Id}, RegNumber={RegNumber}",
                document.Id, registrationNumber);

            return new IncomingDocumentDto
            {
                Id = document.Id,
                RegistrationNumber = document.RegistrationNumber,
                TaskId = document.TaskId,
                RegisteredAt = document.RegisteredAt
            };
        }
        finally
        {
            // Runs on success and on any failure after the wait, so a failed save does not leave
            // later registrations blocked.
            RegistrationLock.Release();
        }
    }
}

/// <summary>
/// Валидатор команды на регистрацию входящего документа.
/// </summary>
public class RegisterIncomingDocumentCommandValidator : AbstractValidator<RegisterIncomingDocumentCommand>
{
    private readonly IApplicationDbContext _context;

    public RegisterIncomingDocumentCommandValidator(IApplicationDbContext context)
    {
        _context = context;

        RuleFor(v => v.SenderEmail)
            .NotEmpty().WithMessage("Email отправителя обязателен.")
            .MaximumLength(500).WithMessage("Email отправителя не может превышать 500 символов.")
            .EmailAddress().WithMessage("Некорректный формат email.");

        // MustAsync queries the database, so this validator has to be run asynchronously.
        RuleFor(v => v.MessageId)
            .NotEmpty().WithMessage("MessageId обязателен для дедупликации.")
            .MaximumLength(500)
            .MustAsync(BeUniqueMessageId).WithMessage("Документ с таким MessageId уже зарегистрирован.");

        RuleFor(v => v.Subject)
            .MaximumLength(1000);

        RuleFor(v => v.BodyPreview)
            .MaximumLength(500);

        // For a DateTime, NotEmpty rejects only the default value, so any real date passes.
        RuleFor(v => v.ReceivedAt)
            .NotEmpty().WithMessage("Дата получения письма обязательна.");

        // When skips the check for a missing assignee; AssigneeExists also returns true for null
        // on its own.
        RuleFor(v => v.AssigneeId)
            .MustAsync(AssigneeExists)
            .When(v => v.AssigneeId.HasValue)
            .WithMessage("Указанный исполнитель не существует.");
    }

    private async Task<bool> BeUniqueMessageId(string messageId, CancellationToken ct)
    {
        return !await _context.IncomingDocuments
            .AnyAsync(d => d.MessageId == messageId, ct);
    }

    private async Task<bool> AssigneeExists(long? assigneeId, CancellationToken ct)
    {
        if (!assigneeId.HasValue) return true;
        // An existing but inactive user counts as missing.
        return await _context.Users.AnyAsync(u => u.Id == assigneeId.Value && u.IsActive, ct);
    }
}
