/*
 * Logs a batch of file and folder operations as one project activity. A capped sample of the items
 * and the full item count are serialized to JSON, then staged on the context as a new row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Dashboard.Common
{
    public record VfsActivityItem(string Name, bool IsFolder, long? SizeBytes = null);

    public static class ProjectActivityWriter
    {
        /// <summary>
        /// Caps how many items are named in the stored JSON; the rest are only counted.
        /// </summary>
        private const int DisplayLimit = 3;

        public static void WriteVfsItems(
            IApplicationDbContext context,
            Guid projectId,
            long userId,
            string action,
            string actionType,
            string projectName,
            IReadOnlyList<VfsActivityItem> items)
        {
            // An empty batch adds no activity row.
            if (items.Count == 0) return;

            var namesToDisplay = items
                .Take(DisplayLimit)
                .Select(i => new { name = i.Name, isFolder = i.IsFolder, size = i.SizeBytes })
                .ToList();

            // With five items, NamesToDisplay holds the first three while Count stays 5, so the
            // number of unnamed items can still be worked out.
            var json = JsonSerializer.Serialize(new
            {
                Action = action,
                ProjectName = projectName,
                NamesToDisplay = namesToDisplay,
                Count = items.Count,
                DisplayLimit = DisplayLimit
            });

            // The row is only staged here; nothing is persisted until the caller saves the
            // context.
            context.ProjectActivities.Add(new ProjectActivity
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                UserId = userId,
                ActionType = actionType,
                ChangeDescription = json,
                CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
            });
        }
    }
}
