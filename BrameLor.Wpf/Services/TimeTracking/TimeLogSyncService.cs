/*
 * Buffers time-log submissions in a thread-safe queue and sends them in bulk through
 * ITimeTrackingService, right away when the loop starts if anything is pending and then every ten
 * minutes. Each send drains the whole queue into one batch and, if the call fails, puts the batch
 * back at the tail so a retry or later tick sends it again. A semaphore taken with zero wait lets
 * only one send run at a time; overlapping callers return without sending. When the loop is
 * cancelled, FlushQueueAsync makes one last attempt without a cancellation token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Wpf.Models.TimeTracking;

namespace BrameLor.Wpf.Services.TimeTracking
{
    public class TimeLogSyncService : ITimeLogSyncService
    {
        /// <summary>
        /// Producers and the sync loop share this queue without taking _syncLock.
        /// </summary>
        private readonly ConcurrentQueue<TimeLogEntrySubmission> _queue = new();
        private readonly ITimeTrackingService _timeTrackingService;
        private readonly ILogger<TimeLogSyncService> _logger;
        private readonly TimeSpan _syncInterval = TimeSpan.FromMinutes(10);
        private bool _isSyncing;
        /// <summary>
        /// Five attempts with waits of 10, 20, 40 and 80 seconds between them; the 300-second cap
        /// in SyncWithRetryAsync is never reached with these values.
        /// </summary>
        private readonly int _maxRetryAttempts = 5;
        private readonly TimeSpan _initialRetryDelay = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Used as a try-lock: WaitAsync with zero timeout fails at once when a sync is running.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new(1, 1);

        public TimeLogSyncService(
            ITimeTrackingService timeTrackingService,
            ILogger<TimeLogSyncService> logger)
        {
            _timeTrackingService = timeTrackingService;
            _logger = logger;
        }

        /// <summary>
        /// Completes synchronously; the entry is sent only by a later sync.
        /// </summary>
        public Task EnqueueTimeLogAsync(TimeLogEntrySubmission entry)
        {
            _queue.Enqueue(entry);
            _logger.LogDebug("📥 Запись времени добавлена в очередь. В очереди: {Count}", _queue.Count);
            return Task.CompletedTask;
        }

        public async Task StartSyncLoopAsync(CancellationToken cancellationToken)
        {
            // Отправляем сразу при запуске + каждые 10 минут
            _logger.LogDebug("🔄 Запуск цикла синхронизации (интервал: {Interval} минут)", _syncInterval.TotalMinutes);
            
            // The first tick arrives one interval after creation, so the check below covers
            // startup.
            using var timer = new PeriodicTimer(_syncInterval);

            try
            {
                // Первоначальная отправка при запуске
                if (!_queue.IsEmpty)
                {
                    await SyncWithRetryAsync(cancellationToken);
                }
                
                // Cancellation here or during a sync surfaces as OperationCanceledException and
                // leads to the final flush.
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    if (_queue.Count > 0)
                    {
                        await SyncWithRetryAsync(cancellationToken);
                    }
                    else
                    {
                        _logger.LogDebug("⏸️ Очередь пуста, синхронизация не требуется");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("⏹️ Цикл синхронизации остановлен");
                
                // При остановке пытаемся отправить оставшиеся данные
                if (_queue.Count > 0)
                {
                    _logger.LogDebug("💾 Попытка отправить оставшиеся {Count} записей перед остановкой", _queue.Count);
                    try
                    {
                        // Uses CancellationToken.None, so against a failing server this can wait
                        // through 150 seconds of retry delays before giving up.
                        await FlushQueueAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "❌ Не удалось отправить данные перед остановкой");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Критическая ошибка в цикле синхронизации");
                // Other failures are logged and rethrown, ending the loop for the caller.
                throw;
            }
        }

        public async Task FlushQueueAsync()
        {
            if (_queue.IsEmpty)
            {
                _logger.LogDebug("✅ Очередь пуста, отправка не требуется");
                return;
            }

            await SyncWithRetryAsync(CancellationToken.None);
        }

        public int GetPendingCount()
        {
            return _queue.Count;
        }

        private async Task SyncWithRetryAsync(CancellationToken cancellationToken)
        {
            // A caller that finds a sync running returns at once; its entries wait for that sync
            // or the next tick.
            if (!await _syncLock.WaitAsync(0, cancellationToken))
            {
                _logger.LogDebug("⏸️ Синхронизация уже выполняется, пропускаем");
                return;
            }

            try
            {
                _isSyncing = true;
                var attempt = 0;
                var delay = _initialRetryDelay;

                while (attempt < _maxRetryAttempts && !cancellationToken.IsCancellationRequested)
                {
                    attempt++;

                    try
                    {
                        // An empty queue counts as success.
                        await SyncAsync(cancellationToken);
                        _logger.LogDebug("✅ Синхронизация успешно завершена");
                        return;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _logger.LogError(ex, "❌ Ошибка аутентификации, синхронизация прервана");
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex,
                            "⚠️ Попытка синхронизации {Attempt}/{Max} не удалась",
                            attempt, _maxRetryAttempts);

                        if (attempt < _maxRetryAttempts)
                        {
                            _logger.LogDebug("⏳ Повторная попытка через {Delay} секунд...", delay.TotalSeconds);
                            // Cancellation during this wait propagates to the caller as
                            // OperationCanceledException.
                            await Task.Delay(delay, cancellationToken);
                            // Doubles the wait and caps it at 300 seconds.
                            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 300));
                        }
                    }
                }

                // Reached only after every attempt has failed; the entries stay queued.
                _logger.LogError(
                    "❌ Не удалось синхронизировать данные после {Attempts} попыток",
                    _maxRetryAttempts);
            }
            finally
            {
                _isSyncing = false;
                _syncLock.Release();
            }
        }

        private async Task SyncAsync(CancellationToken cancellationToken)
        {
            if (_queue.IsEmpty)
            {
                return;
            }

            // Собираем все записи из очереди
            var entriesToSync = new List<TimeLogEntrySubmission>();
            // Takes everything present, including entries added while draining, into one batch.
            while (_queue.TryDequeue(out var entry))
            {
                entriesToSync.Add(entry);
            }

            if (entriesToSync.Count == 0)
            {
                return;
            }

            _logger.LogDebug("📤 Синхронизация {Count} записей времени...", entriesToSync.Count);

            try
            {
                // Отправляем все записи в одном запросе
                await _timeTrackingService.SubmitBulkTimeLogsAsync(entriesToSync);

                _logger.LogDebug("✅ Успешно синхронизировано {Count} записей", entriesToSync.Count);
            }
            catch (Exception)
            {
                // Возвращаем записи в очередь при ошибке
                _logger.LogDebug("⚠️ Возврат {Count} записей в очередь после ошибки", entriesToSync.Count);
                // Failed entries go to the tail, behind anything enqueued meanwhile, so their
                // order relative to newer entries can change.
                foreach (var entry in entriesToSync)
                {
                    _queue.Enqueue(entry);
                }
                // Rethrowing lets SyncWithRetryAsync decide whether to retry.
                throw;
            }
        }
    }
}
