/*
 * Keeps the latest VFS file open of the current interval, recording repeated opens of one virtual
 * path at most once per five seconds. BeginInterval clears both the snapshot and the throttle
 * history.
 */
using System;
using System.Collections.Generic;

namespace BrameLor.Wpf.Services.TimeTracking;

public class VfsFileActivityTracker : IVfsFileActivityTracker
{
    private static readonly TimeSpan OpenRecordThrottle = TimeSpan.FromSeconds(5);

    private readonly object _lock = new();
    private DateTime _intervalStart = DateTime.MinValue;
    private VfsFileActivitySnapshot? _lastInInterval;
    /// <summary>
    /// Paths compare ignoring case, so "A/x.txt" and "a/X.txt" share one throttle entry.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastOpenRecordedAt = new(StringComparer.OrdinalIgnoreCase);

    public void BeginInterval(DateTime intervalStart)
    {
        lock (_lock)
        {
            _intervalStart = intervalStart;
            _lastInInterval = null;
            _lastOpenRecordedAt.Clear();
        }
    }

    public bool TryRecordFileOpened(string virtualPath, string fileName, Guid? projectId)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // Example: a path recorded at 10:00:00 and reopened at 10:00:03 is rejected without
            // refreshing its time, so a reopen at 10:00:06 is recorded.
            if (_lastOpenRecordedAt.TryGetValue(virtualPath, out var lastRecorded) &&
                now - lastRecorded < OpenRecordThrottle)
            {
                return false;
            }

            _lastOpenRecordedAt[virtualPath] = now;
            _lastInInterval = new VfsFileActivitySnapshot(virtualPath, fileName, projectId, now);
            return true;
        }
    }

    public VfsFileActivitySnapshot? GetLastFileInInterval(DateTime from, DateTime to)
    {
        lock (_lock)
        {
            if (_lastInInterval == null)
            {
                return null;
            }

            // Only the single latest open is checked, both bounds inclusive; if it lies outside
            // the range, earlier opens are not considered.
            if (_lastInInterval.OpenedAt >= from && _lastInInterval.OpenedAt <= to)
            {
                return _lastInInterval;
            }

            return null;
        }
    }
}
