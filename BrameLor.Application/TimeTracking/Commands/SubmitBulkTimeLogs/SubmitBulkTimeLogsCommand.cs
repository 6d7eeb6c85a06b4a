/*
 * Saves a batch of client-recorded time-log entries for the signed-in user, together with their
 * screenshot records. Handle first drops entries whose Ids already exist in TimeLogEntries, so a
 * resent batch skips what was saved before. It then checks every remaining ActivityLevel and
 * throws on the first out-of-range value. Each surviving entry whose EndTime is after StartTime
 * becomes a TimeLogEntry. Its TaskId is kept only if that task exists, and its screenshots are
 * kept only when capture is enabled for the user and the path lies in the user's own folder. All
 * built entries are written in a single SaveChangesAsync call.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.TimeTracking.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.TimeTracking.Commands.SubmitBulkTimeLogs
{
    public record SubmitBulkTimeLogsCommand(BulkTimeLogRequestDto Request) : IRequest<Unit>;

    public class SubmitBulkTimeLogsCommandHandler : IRequestHandler<SubmitBulkTimeLogsCommand, Unit>
    {
        private readonly IApplicationDbContext _context;
        private readonly ICurrentUserService _currentUserService;
        private readonly IScreenshotSettingsService _screenshotSettingsService;
        private readonly ILogger<SubmitBulkTimeLogsCommandHandler> _logger;

        public SubmitBulkTimeLogsCommandHandler(
            IApplicationDbContext context,
            ICurrentUserService currentUserService,
            IScreenshotSettingsService screenshotSettingsService,
            ILogger<SubmitBulkTimeLogsCommandHandler> logger)
        {
            _context = context;
            _currentUserService = currentUserService;
            _screenshotSettingsService = screenshotSettingsService;
            _logger = logger;
        }

        public async Task<Unit> Handle(SubmitBulkTimeLogsCommand request, CancellationToken cancellationToken)
        {
            // Without a user id the handler throws before logging or touching the database; every
            // saved entry takes its UserId from here, not from the request.
            var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User not authorized");

            _logger.LogDebug("⏱️ Пользователь {UserId} отправляет пакет из {Count} записей времени",
                currentUserId, request.Request.Entries.Count);

            // An empty batch returns success without a database query.
            if (request.Request.Entries.Count == 0)
            {
                _logger.LogWarning("⚠️ Пустой пакет записей времени от пользователя {UserId}", currentUserId);
                return Unit.Value;
            }

            // ИДЕМПОТЕНТНОСТЬ: Проверяем, какие записи уже сохранены (по ID из клиента)
            var entryIds = request.Request.Entries.Select(e => e.Id).ToList();
            // One query covers all client Ids, and only Ids already stored come back. For example,
            // 5 entries of which 2 were saved earlier yield 2 ids here and 3 new entries below.
            var existingIds = await _context.TimeLogEntries
                .Where(t => entryIds.Contains(t.Id))
                .Select(t => t.Id)
                .ToListAsync(cancellationToken);

            // Логируем найденные дубликаты
            if (existingIds.Any())
            {
                _logger.LogInformation("ℹ️ Найдено {Count} дубликатов записей времени (идемпотентность). Пропускаем.",
                    existingIds.Count);
            }

            // Фильтруем только новые записи
            var newEntries = request.Request.Entries
                .Where(e => !existingIds.Contains(e.Id))
                .ToList();

            // Reached when every entry was already stored; it returns the same success result as a
            // fully new batch.
            if (newEntries.Count == 0)
            {
                _logger.LogInformation("✅ Все записи уже существуют. Пакет обработан.");
                return Unit.Value;
            }

            // Загружаем только существующие задачи для валидации привязки записи времени
            var taskIds = newEntries
                .Select(e => e.TaskId)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            // Guid.Empty TaskIds were left out above because they mean no task and need no lookup;
            // this loads which of the rest exist, for NormalizeTaskIdOrNull.
            var existingTaskIds = await _context.Tasks
                .Where(t => taskIds.Contains(t.Id))
                .Select(t => t.Id)
                .ToListAsync(cancellationToken);

            // === ВАЛИДАЦИЯ: ActivityLevel должен быть в диапазоне 0-100 ===
            foreach (var entry in newEntries)
            {
                // Both bounds are inclusive, so 0 and 100 pass. The check runs over all new
                // entries before any is built, so one bad value throws ArgumentException and
                // nothing from the batch is saved, valid entries included.
                if (entry.ActivityLevel < 0 || entry.ActivityLevel > 100)
                {
                    _logger.LogError(
                        "❌ Некорректный уровень активности {ActivityLevel} для записи {EntryId}. Допустимые значения: 0-100.",
                        entry.ActivityLevel, entry.Id);
                    throw new ArgumentException(
                        $"Уровень активности {entry.ActivityLevel} выходит за допустимые пределы (0-100). Запись: {entry.Id}",
                        nameof(entry.ActivityLevel));
                }
            }
            // === END ВАЛИДАЦИЯ ===

            // Клиент присылает готовый TaskId. Сервер не подбирает задачу сам,
            // а лишь проверяет TaskId по справочнику задач в БД, чтобы не
            // сохранить неизвестный ID.
            var existingTaskSet = existingTaskIds.ToHashSet();

            // Проверяем, разрешён ли захват скриншотов для пользователя.
            var screenshotsEnabled = await _screenshotSettingsService
                .AreScreenshotsEnabledAsync(currentUserId, _currentUserService.UserRoles, cancellationToken);

            // This block only logs the count; the screenshots are actually dropped per entry below
            // by using an empty list instead.
            if (!screenshotsEnabled)
            {
                var dropped = newEntries.Sum(e => e.Screenshots.Count);
                if (dropped > 0)
                {
                    _logger.LogInformation(
                        "Скриншоты отключены для пользователя {UserId}: отброшено {Count} скриншотов из пакета bulk",
                        currentUserId, dropped);
                }
            }

            // Скриншоты пользователя загружаются в его собственную папку на NAS.
            var ownScreenshotPrefix = $"/screenshots/{currentUserId}/";

            var timeLogEntries = new List<TimeLogEntry>();
            foreach (var entry in newEntries)
            {
                // Валидация временного интервала: EndTime должен быть больше StartTime
                if (entry.EndTime <= entry.StartTime)
                {
                    _logger.LogWarning(
                        "⚠️ Некорректный временной интервал для записи {EntryId}. EndTime должен быть больше StartTime.",
                        entry.Id);
                    // An entry whose EndTime is not after StartTime, zero length included, is
                    // skipped together with its screenshots, and the rest of the batch goes on.
                    // This differs from a bad ActivityLevel, which fails the batch.
                    continue;
                }

                // Id comes from the client, so a resend matches the duplicate check above. A blank
                // AssignmentMethod is stored as "None", and a CreditedPercent outside 1..100
                // becomes 100: 0 gives 100, 150 gives 100, and 50 stays 50.
                var timeLog = new TimeLogEntry
                {
                    Id = entry.Id,
                    UserId = currentUserId,
                    TaskId = NormalizeTaskIdOrNull(entry.TaskId, existingTaskSet, entry.Id),
                    StartTime = entry.StartTime,
                    EndTime = entry.EndTime,
                    ActivityLevel = entry.ActivityLevel,
                    ActiveWindowTitle = entry.ActiveWindowTitle,
                    SourceFileName = entry.SourceFileName,
                    AssignmentMethod = string.IsNullOrWhiteSpace(entry.AssignmentMethod)
                        ? "None"
                        : entry.AssignmentMethod,
                    AssignmentReason = entry.AssignmentReason,
                    CreditedPercent = (entry.CreditedPercent > 0 && entry.CreditedPercent <= 100)
                        ? entry.CreditedPercent
                        : 100,
                };

                // Валидация и добавление скриншотов
                // Если скриншоты отключены, скриншоты из пакета отбрасываются.
                var screenshotSource = screenshotsEnabled ? entry.Screenshots : new List<ScreenshotSubmissionDto>();
                foreach (var screenshot in screenshotSource)
                {
                    // Путь скриншота должен указывать в папку текущего пользователя
                    if (!IsPathInFolder(screenshot.NasPath, ownScreenshotPrefix))
                    {
                        // Only this screenshot is skipped; the entry and its other screenshots are
                        // still saved.
                        _logger.LogWarning(
                            "⚠️ Путь скриншота {ScreenshotId} не относится к папке пользователя {UserId}. Скриншот пропущен.",
                            screenshot.Id, currentUserId);
                        continue;
                    }

                    // Валидация времени скриншота: должно быть в пределах интервала записи
                    if (screenshot.TakenAt < entry.StartTime || screenshot.TakenAt > entry.EndTime)
                    {
                        // This only logs; the clamp just below is what adjusts the time.
                        _logger.LogWarning(
                            "⚠️ Время скриншота {ScreenshotId} ({TakenAt}) выходит за пределы интервала {EntryId}. Нормализуем к границам интервала.",
                            screenshot.Id, screenshot.TakenAt, entry.Id);
                    }

                    // Clamps TakenAt into [StartTime, EndTime]. With an interval of 10:00–10:05,
                    // 09:58 becomes 10:00, 10:07 becomes 10:05, and 10:03 stays.
                    var normalizedTakenAt = screenshot.TakenAt < entry.StartTime
                        ? entry.StartTime
                        : screenshot.TakenAt > entry.EndTime
                            ? entry.EndTime
                            : screenshot.TakenAt;

                    // The screenshot keeps the client's Id and points at the parent entry's Id.
                    var dbScreenshot = new Screenshot
                    {
                        Id = screenshot.Id,
                        TimeLogEntryId = timeLog.Id,
                        NasPath = screenshot.NasPath,
                        TakenAt = normalizedTakenAt,
                    };

                    timeLog.Screenshots.Add(dbScreenshot);
                }

                timeLogEntries.Add(timeLog);
            }

            // If every new entry failed the interval check, nothing is added and success is still
            // returned.
            if (timeLogEntries.Count == 0)
            {
                _logger.LogWarning("⚠️ Все записи пакета не прошли валидацию. Нечего сохранять.");
                return Unit.Value;
            }

            // AddRangeAsync also tracks each entry's Screenshots collection, so the following
            // SaveChangesAsync inserts entries and screenshots together.
            await _context.TimeLogEntries.AddRangeAsync(timeLogEntries, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogDebug("✅ Успешно сохранено {Count} записей времени для пользователя {UserId}",
                timeLogEntries.Count, currentUserId);

            var totalScreenshots = timeLogEntries.Sum(e => e.Screenshots.Count);
            _logger.LogDebug("📸 Сохранено {Count} скриншотов", totalScreenshots);

            return Unit.Value;
        }

        /// <summary>
        /// A path passes only if it is non-empty, has no backslash, starts with the prefix under
        /// ordinal comparison and has no "." or ".." segment. With prefix /screenshots/42/, the
        /// path /screenshots/42/x/a.jpg passes. /screenshots/42/../7/a.jpg fails on "..".
        /// /screenshots/420/a.jpg fails because the prefix ends with a slash.
        /// </summary>
        private static bool IsPathInFolder(string? path, string folderPrefix)
        {
            if (string.IsNullOrEmpty(path)
                || path.Contains('\\')
                || !path.StartsWith(folderPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            return path.Split('/').All(segment => segment != ".." && segment != ".");
        }

        /// <summary>
        /// Guid.Empty means no task and returns null without a log. An id missing from the loaded
        /// set returns null with a warning, so the entry is still saved without a task. Any other
        /// id is returned as is.
        /// </summary>
        private Guid? NormalizeTaskIdOrNull(Guid taskId, HashSet<Guid> existingTaskSet, Guid entryId)
        {
            if (taskId == Guid.Empty)
            {
                return null;
            }

            if (!existingTaskSet.Contains(taskId))
            {
                _logger.LogWarning(
                    "⚠️ TaskId {TaskId} не найден в БД для записи времени {EntryId}. Сохраняем запись без привязки к задаче (TaskId = null).",
                    taskId, entryId);

                return null;
            }

            return taskId;
        }
    }
}
