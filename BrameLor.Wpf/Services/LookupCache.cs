using System.Collections.Generic;
using System.Threading.Tasks;

using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Users.Common;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Сейф кэширования для справочников.
/// </summary>
public sealed class LookupCache : ILookupCache
{

    #region ================== Lifetimes (Время жизни) ==================

    private static readonly TimeSpan UsersTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan StatusesTtl = TimeSpan.FromHours(1);
    private static readonly TimeSpan PrioritiesTtl = TimeSpan.FromHours(1);

    #endregion

    #region ================== Cache Entries (Хранилища) ==================

    private readonly Entry<UserDto> _users = new(UsersTtl);
    private readonly Entry<TaskStatusDto> _statuses = new(StatusesTtl);
    private readonly Entry<PriorityDto> _priorities = new(PrioritiesTtl);

    #endregion

    #region ================== Interface Implementation ==================

    public Task<IReadOnlyList<UserDto>> GetUsersAsync(Func<Task<IReadOnlyList<UserDto>>> loader, bool forceRefresh = false)
        => _users.GetOrLoadAsync(loader, forceRefresh);

    public Task<IReadOnlyList<TaskStatusDto>> GetTaskStatusesAsync(Func<Task<IReadOnlyList<TaskStatusDto>>> loader, bool forceRefresh = false)
        => _statuses.GetOrLoadAsync(loader, forceRefresh);

    public Task<IReadOnlyList<PriorityDto>> GetPrioritiesAsync(Func<Task<IReadOnlyList<PriorityDto>>> loader, bool forceRefresh = false)
        => _priorities.GetOrLoadAsync(loader, forceRefresh);

    public void Invalidate()
    {
        _users.Invalidate();
        _statuses.Invalidate();
        _priorities.Invalidate();
    }
    #endregion

    #region ================== Inner Cache Entry Class ==================

    /// <summary>
    /// One cached list per lookup type; every field below is read and written only under _sync.
    /// </summary>
    private sealed class Entry<T>
    {
        private readonly TimeSpan _ttl;
        private readonly object _sync = new();

        private IReadOnlyList<T>? _cached;
        private DateTime _fetchedAtUtc;
        private Task<IReadOnlyList<T>>? _inFlight;
        /// <summary>
        /// Bumped by Invalidate so a load started before the bump cannot store its result
        /// afterwards.
        /// </summary>
        private int _generation;

        public Entry(TimeSpan ttl)
        {
            _ttl = ttl;
        }
        public Task<IReadOnlyList<T>> GetOrLoadAsync(Func<Task<IReadOnlyList<T>>> loader, bool forceRefresh)
        {
            lock (_sync)
            {
                // 1. Возвращаем закэшированное, если TTL еще актуален
                if (!forceRefresh && _cached != null && DateTime.UtcNow - _fetchedAtUtc < _ttl)
                {
                    return Task.FromResult(_cached);
                }

                // 2. Поток был не один и ждет уже начатый запрос
                if (!forceRefresh && _inFlight != null)
                {
                    // Concurrent callers share the one running load instead of each hitting the
                    // loader; forceRefresh skips this and starts a second load.
                    return _inFlight;
                }

                // Captured under the lock so LoadAsync can tell whether Invalidate ran while it
                // was awaiting.
                var generationAtStart = _generation;

                // 3. Запускаем загрузку с универсальным самоссылкой
                Task<IReadOnlyList<T>>? self = null;
                // The lambda reads self lazily; a load that already finished inside this call is
                // not kept as the running load, since its finally block could not see it.
                self = LoadAsync(loader, generationAtStart, () => self!);

                _inFlight = self.IsCompleted ? null : self;
                return self!;
            }
        }
        private async Task<IReadOnlyList<T>> LoadAsync(
            Func<Task<IReadOnlyList<T>>> loader,
            int generationAtStart,
            Func<Task<IReadOnlyList<T>>> getSelf)
        {
            // If the loader throws, nothing is cached and the exception reaches every caller
            // sharing this task; the slot is still cleared so the next call retries.
            try
            {
                // Вызов загрузчика данных
                var data = await loader().ConfigureAwait(false);

                lock (_sync)
                {
                    // Сохраняем в кэш ТОЛЬКО если Invalidate() не вызывался во время запроса
                    if (_generation == generationAtStart)
                    {
                        _cached = data;
                        _fetchedAtUtc = DateTime.UtcNow;
                    }
                }

                // Data is returned to the caller even when it was not cached because of an
                // invalidation.
                return data;
            }
            finally
            {
                lock (_sync)
                {
                    // Освобождаем флаг _inFlight, только если это до сих пор ТА ОСНОВНАЯ КОРОБКА
                    if (ReferenceEquals(_inFlight, getSelf()))
                    {
                        _inFlight = null;
                    }
                }
            }
        }
        public void Invalidate()
        {
            lock (_sync)
            {
                _generation++; // Увеличиваем поколение, блокируя запись старых данных из уже начатой загрузки
                _cached = null;
                _fetchedAtUtc = default;
                // Dropping _inFlight makes the next call start a fresh load; the old one still
                // finishes but its generation no longer matches.
                _inFlight = null;
            }
        }
    }
	#endregion
}
