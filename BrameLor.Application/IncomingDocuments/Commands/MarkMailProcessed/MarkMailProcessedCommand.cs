/*
 * Records that a mail message, identified by its MessageId, has been handled, so later runs can
 * skip it. The handler first queries ProcessedMails for that MessageId. If a row exists, it logs
 * at debug level and returns. Otherwise it adds one row with the action, the UTC time and the
 * current user, then saves.
 */
namespace BrameLor.Application.IncomingDocuments.Commands.MarkMailProcessed;

using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// Команда для пометки письма как обработанного (защита от повторной обработки).
/// </summary>
public record MarkMailProcessedCommand : IRequest<Unit>
{
    /// <summary>
    /// Compared by exact equality with stored rows; it is the only key used to detect a repeat.
    /// </summary>
    public required string MessageId { get; init; }
    public required string Action { get; init; }
}

/// <summary>
/// Обработчик команды на пометку письма.
/// </summary>
public class MarkMailProcessedCommandHandler : IRequestHandler<MarkMailProcessedCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<MarkMailProcessedCommandHandler> _logger;

    public MarkMailProcessedCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<MarkMailProcessedCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(MarkMailProcessedCommand request, CancellationToken cancellationToken)
    {
        // Проверяем, не было ли уже такого MessageId
        var alreadyProcessed = await _context.ProcessedMails
            .AnyAsync(p => p.MessageId == request.MessageId, cancellationToken);

        // A repeat call returns Unit without writing, so its Action is dropped and the first
        // recorded Action stays.
        if (alreadyProcessed)
        {
            _logger.LogDebug("Письмо {MessageId} уже помечено как обработанное", request.MessageId);
            return Unit.Value;
        }

        // If no user is signed in, GetValueOrDefault stores 0 as ProcessedById instead of failing.
        var processedMail = new ProcessedMail
        {
            MessageId = request.MessageId,
            Action = request.Action,
            ProcessedAt = DateTime.UtcNow,
            ProcessedById = _currentUserService.UserId.GetValueOrDefault()
        };

        _context.ProcessedMails.Add(processedMail);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Письмо помечено как обработанное: MessageId={MessageId}, Action={Action}",
            request.MessageId, request.Action);

        return Unit.Value;
    }
}
