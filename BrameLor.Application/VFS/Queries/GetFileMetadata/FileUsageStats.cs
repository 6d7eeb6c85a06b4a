/*
 * Carries a file's download, version and lock statistics in init-only properties, fixed once an
 * object initializer sets them.
 */
using BrameLor.Domain.Enums;
using System;

namespace BrameLor.Application.VFS.Queries.GetFileMetadata
{
    public class FileUsageStats
    {
        public int TotalDownloads { get; init; }
        public int UniqueUsers { get; init; }
        public DateTime? LastDownloaded { get; init; }
        public string LastDownloadedBy { get; init; }

        public int TotalVersions { get; init; }
        public long TotalSizeAllVersions { get; init; }
        /// <summary>
        /// Stored as a double, so it can hold a fractional average, unlike the integer totals.
        /// </summary>
        public double AverageVersionSize { get; init; }
        public TimeSpan AverageTimeBetweenVersions { get; init; }

        public int LockCount { get; init; }
        public TimeSpan TotalLockedTime { get; init; }
    }
}
