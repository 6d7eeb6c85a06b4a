/*
 * Stores a batch of training records for the current user and skips any already in the database.
 * Only the first 100 records are considered. Each one is looked up by subject, sender email, label
 * and UTC-tagged creation time. New ones are added to the context, and one SaveChanges commits
 * them together before the accepted/total count is logged.
 */
namespace BrameLor.Application.Ml.Commands.SubmitTrainingBatch;

using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

public class SubmitTrainingBatchCommandHandler : IRequestHandler<SubmitTrainingBatchCommand, int>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SubmitTrainingBatchCommandHandler> _logger;
    private const int MaxBatchSize = 100;

    public SubmitTrainingBatchCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<SubmitTrainingBatchCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<int> Handle(SubmitTrainingBatchCommand request, CancellationToken cancellationToken)
    {
        // An empty batch returns 0 without touching the database or logging.
        if (request.Records.Length == 0)
            return 0;

        // Extra records are dropped silently: sending 150 processes 100, and the log reports the
        // total as 100.
        var records = request.Records.Take(MaxBatchSize).ToArray();
        var userId = _currentUserService.UserId;
        var insertedCount = 0;

        foreach (var dto in records)
        {
            // SpecifyKind relabels the value without converting it, so 10:00 stays 10:00, now
            // marked Utc. The lookup and the stored value then use the same kind.
            var createdAtUtc = DateTime.SpecifyKind(dto.CreatedAt, DateTimeKind.Utc);

            // This lookup queries the database only. An identical record earlier in this batch is
            // still unsaved, so it does not count as existing.
            var exists = await _context.MlTrainingRecords.AnyAsync(r =>
                r.Subject == dto.Subject &&
                r.SenderEmail == dto.SenderEmail &&
                r.Label == dto.Label &&
                r.CreatedAt == createdAtUtc,
                cancellationToken);

            if (exists)
                continue;

            _context.MlTrainingRecords.Add(new MlTrainingRecord
            {
                Subject = dto.Subject,
                SenderEmail = dto.SenderEmail,
                SenderDomain = dto.SenderDomain,
                BodyPreview = dto.BodyPreview,
                Label = dto.Label,
                LabelDisplayName = dto.LabelDisplayName,
                CreatedAt = createdAtUtc,
                SubmittedByUserId = userId,
                SourceClientId = request.SourceClientId
            });

            insertedCount++;
        }

        // SaveChanges runs only when something was added.
        if (insertedCount > 0)
            await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "ML: Принято {Inserted}/{Total} обучающих записей от клиента {ClientId}, пользователь {UserId}",
            insertedCount, records.Length, request.SourceClientId, userId);

        // The result counts only new records, not the records received.
        return insertedCount;
    }
}
