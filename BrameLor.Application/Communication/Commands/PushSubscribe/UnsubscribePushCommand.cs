/*
 * Deletes the signed-in user's push subscriptions that match a given endpoint and logs how many
 * were removed.
 */
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Commands.PushSubscribe;

public record UnsubscribePushCommand : IRequest<Unit>
{
    public required string Endpoint { get; init; }
}

public class UnsubscribePushCommandHandler : IRequestHandler<UnsubscribePushCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<UnsubscribePushCommandHandler> _logger;

    public UnsubscribePushCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        ILogger<UnsubscribePushCommandHandler> logger)
    {
        _db = db;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<Unit> Handle(UnsubscribePushCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException();
        // ExecuteDeleteAsync sends one DELETE straight to the database, so no entities are loaded
        // and no SaveChangesAsync is needed. Filtering on UserId limits the delete to the caller's
        // own rows. Zero matches is not an error; it just logs a count of 0.
        var deleted = await _db.PushSubscriptions
            .Where(s => s.UserId == userId && s.Endpoint == request.Endpoint)
            .ExecuteDeleteAsync(cancellationToken);

        _logger.LogInformation("Push: удалено подписок={Count} для UserId={UserId}", deleted, userId);
        return Unit.Value;
    }
}
