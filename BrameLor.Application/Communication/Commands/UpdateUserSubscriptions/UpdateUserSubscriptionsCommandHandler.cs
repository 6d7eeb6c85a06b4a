/*
 * Creates or updates the signed-in user's notification subscription for one notification type. The
 * handler takes the user id from the current-user service and looks for a row matching that user
 * and type. It then either adds a new row or overwrites the channel flags on the found one. A
 * single save persists the result.
 */
namespace BrameLor.Application.Communication.Commands.UpdateUserSubscriptions;

using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;

/// <summary>
/// ✅ Обработчик команды обновления подписок пользователя
/// </summary>
public class UpdateUserSubscriptionsCommandHandler : IRequestHandler<UpdateUserSubscriptionsCommand, Unit>
{
  private readonly IApplicationDbContext _context;
  private readonly ICurrentUserService _currentUserService;
  private readonly ILogger<UpdateUserSubscriptionsCommandHandler> _logger;

  public UpdateUserSubscriptionsCommandHandler(
      IApplicationDbContext context,
      ICurrentUserService currentUserService,
      ILogger<UpdateUserSubscriptionsCommandHandler> logger)
  {
    _context = context;
    _currentUserService = currentUserService;
    _logger = logger;
  }

  public async Task<Unit> Handle(UpdateUserSubscriptionsCommand request, CancellationToken cancellationToken)
  {
    // A missing user id throws before any database access, so nothing is read or written.
    long? userId = _currentUserService.UserId;
    if (userId == null)
    {
      throw new UnauthorizedAccessException("User not authorized");
    }
    long currentUserId = userId.Value;

    _logger.LogInformation("🔔 Обновление подписки пользователя {UserId} на тип {NotificationType}", 
      currentUserId, request.NotificationType);

    // ✅ Ищем существующую подписку
    UserSubscription? subscription = await _context.UserSubscriptions
    .FirstOrDefaultAsync(s => s.UserId == currentUserId && s.NotificationType == request.NotificationType, cancellationToken);

    // With no match, a new row is created with both timestamps set. With a match, all three flags
    // are replaced as given, so a false in the request turns that channel off.
    if (subscription == null)
    {
      // ✅ Создаём новую подписку
      subscription = new UserSubscription
      {
        UserId = currentUserId,
        NotificationType = request.NotificationType,
        InAppEnabled = request.InAppEnabled,
        EmailEnabled = request.EmailEnabled,
        TelegramEnabled = request.TelegramEnabled,
        CreatedAt = DateTime.UtcNow,
        UpdatedAt = DateTime.UtcNow
      };

      _context.UserSubscriptions.Add(subscription);
      _logger.LogInformation("✅ Создана новая подписка на {NotificationType} для пользователя {UserId}", 
        request.NotificationType, currentUserId);
    }
    else
    {
      // ✅ Обновляем существующую подписку
      subscription.InAppEnabled = request.InAppEnabled;
      subscription.EmailEnabled = request.EmailEnabled;
      subscription.TelegramEnabled = request.TelegramEnabled;
      // CreatedAt is left untouched on update; only UpdatedAt moves.
      subscription.UpdatedAt = DateTime.UtcNow;

      _logger.LogInformation("✅ Обновлена подписка на {NotificationType} для пользователя {UserId}", 
        request.NotificationType, currentUserId);
    }

    // Add only stages the new entity, and the update changes a tracked entity, so both branches
    // are written here.
    await _context.SaveChangesAsync(cancellationToken);

    return Unit.Value;
  }
}
