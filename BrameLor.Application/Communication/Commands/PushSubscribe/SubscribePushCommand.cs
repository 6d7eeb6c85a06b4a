/*
 * Registers a push subscription for the signed-in user, keyed by user and endpoint. If a row with
 * the same user and endpoint already exists, its keys, user agent and CreatedAt are overwritten.
 * Otherwise a new row with a fresh Guid is added. Either branch ends in a single SaveChangesAsync
 * call.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities.Communication;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Commands.PushSubscribe;

/// <summary>
/// Carries the endpoint and the P256dh and Auth key strings to store. Only Endpoint is checked for
/// content, and UserAgent may be null.
/// </summary>
public record SubscribePushCommand : IRequest<Unit>
{
    public required string Endpoint { get; init; }
    public required string P256dh { get; init; }
    public required string Auth { get; init; }
    public string? UserAgent { get; init; }
}

public class SubscribePushCommandHandler : IRequestHandler<SubscribePushCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<SubscribePushCommandHandler> _logger;

    public SubscribePushCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        ILogger<SubscribePushCommandHandler> logger)
    {
        _db = db;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<Unit> Handle(SubscribePushCommand request, CancellationToken cancellationToken)
    {
        // A missing user ID throws before any validation or query runs.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException();

        if (string.IsNullOrWhiteSpace(request.Endpoint))
            throw new ArgumentException("Endpoint обязателен.");

        var existing = await _db.PushSubscriptions
            .FirstOrDefaultAsync(s => s.UserId == userId && s.Endpoint == request.Endpoint, cancellationToken);

        if (existing is not null)
        {
            existing.P256dh = request.P256dh;
            existing.Auth = request.Auth;
            existing.UserAgent = request.UserAgent;
            // CreatedAt is reset on every re-subscription, so it holds the time of the latest
            // registration rather than the first.
            existing.CreatedAt = DateTime.UtcNow;
            _logger.LogInformation("Push: обновлена подписка {Id} для UserId={UserId}", existing.Id, userId);
        }
        else
        {
            // The new row stores the endpoint with surrounding whitespace removed.
            _db.PushSubscriptions.Add(new PushSubscription
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Endpoint = request.Endpoint.Trim(),
                P256dh = request.P256dh,
                Auth = request.Auth,
                UserAgent = request.UserAgent,
                CreatedAt = DateTime.UtcNow
            });
            _logger.LogInformation("Push: добавлена новая подписка для UserId={UserId}", userId);
        }

        await _db.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
