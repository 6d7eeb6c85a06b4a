/*
 * Exposes the application's Entity Framework entity sets and one save method, so handlers can
 * query with LINQ, change tracked entities and persist them through a single abstraction. Handlers
 * read and modify entities through these DbSet properties and then call SaveChangesAsync to write
 * the pending changes. The using aliases give entity types names that do not clash with framework
 * types such as System.Threading.Tasks.TaskStatus and System.IO.File.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using BrameLor.Domain.Entities;
using TaskStatus = BrameLor.Domain.Entities.TaskStatus;
using RichFileEntity = BrameLor.Domain.Entities.File;
using ChatEntity = BrameLor.Domain.Entities.Chat;
using ChatMemberEntity = BrameLor.Domain.Entities.ChatMember;
using ChatMessageEntity = BrameLor.Domain.Entities.ChatMessage;
using ChatMessageAttachmentEntity = BrameLor.Domain.Entities.ChatMessageAttachment;
using NotificationEntity = BrameLor.Domain.Entities.Notification;
using UserSubscriptionEntity = BrameLor.Domain.Entities.UserSubscription;
using BrameLor.Domain.Entities.Communication;
using TimeLogEntityType = BrameLor.Domain.Entities.TimeLogEntry;
using ScreenshotEntityType = BrameLor.Domain.Entities.Screenshot;
using GlobalSettingEntity = BrameLor.Domain.Entities.GlobalSetting;
using AuditLogEntity = BrameLor.Domain.Entities.AuditLog;

namespace BrameLor.Application.Common.Interfaces;

public interface IApplicationDbContext
{
    DbSet<User> Users { get; }
    DbSet<Project> Projects { get; }
    /// <summary>
    /// Qualified with the Domain namespace because a bare Task would mean
    /// System.Threading.Tasks.Task, which the save method's return type uses.
    /// </summary>
    DbSet<Domain.Entities.Task> Tasks { get; }
    DbSet<Role> Roles { get; }
    DbSet<Permission> Permissions { get; }
    /// <summary>
    /// Links users to roles; joined with Roles to get a user's role names, as the display name
    /// handler does.
    /// </summary>
    DbSet<UserRole> UserRoles { get; }
    DbSet<RolePermission> RolePermissions { get; }
    DbSet<ProjectMember> ProjectMembers { get; }
    /// <summary>
    /// TaskStatus here is the domain alias declared above, not the threading enum.
    /// </summary>
    DbSet<TaskStatus> TaskStatuses { get; }
    DbSet<Priority> Priorities { get; }
    DbSet<Checklist> Checklists { get; }
    DbSet<ChecklistItem> ChecklistItems { get; }
    DbSet<TaskActivity> TaskActivities { get; }
    DbSet<ProjectActivity> ProjectActivities { get; }
    DbSet<Comment> Comments { get; }
    DbSet<CommentReaction> CommentReactions { get; }
    DbSet<CommentAttachment> CommentAttachments { get; }
    DbSet<TaskViewState> TaskViewStates { get; }
    /// <summary>
    /// Uses the alias for the domain File entity, avoiding System.IO.File.
    /// </summary>
    DbSet<RichFileEntity> Files { get; }
    DbSet<FileVersion> FileVersions { get; }
    DbSet<FileLock> FileLocks { get; }
    DbSet<VirtualFolder> VirtualFolders { get; }
    DbSet<FileLocation> FileLocations { get; }
    DbSet<TaskFile> TaskFiles { get; }
    DbSet<FilePermission> FilePermissions { get; }
    DbSet<VfsEventLog> VfsEventLogs { get; }
    DbSet<ChatEntity> Chats { get; }
    DbSet<ChatMemberEntity> ChatMembers { get; }
    DbSet<ChatMessageEntity> ChatMessages { get; }
    DbSet<ChatMessageAttachmentEntity> ChatMessageAttachments { get; }
    public DbSet<Notification> Notifications { get; }
                    public DbSet<UserSubscription> UserSubscriptions { get; }

    DbSet<PushSubscription> PushSubscriptions { get; }
    DbSet<TimeLogEntityType> TimeLogEntries { get; }
    DbSet<ScreenshotEntityType> Screenshots { get; }
    DbSet<UserScreenshotSetting> UserScreenshotSettings { get; }
    DbSet<GlobalSettingEntity> GlobalSettings { get; }
    DbSet<AuditLogEntity> AuditLogs { get; }
        /// <summary>
        /// Group rows that the group update handler looks up by ID and by name.
        /// </summary>
        DbSet<UserGroup> UserGroups { get; }
    DbSet<UserGroupMember> UserGroupMembers { get; }
    DbSet<ProjectGroupAccess> ProjectGroupAccesses { get; }
    DbSet<TaskGroupAssignment> TaskGroupAssignments { get; }
    DbSet<TaskAuditor> TaskAuditors { get; }
    DbSet<TaskAssignee> TaskAssignees { get; }
    DbSet<TaskDeadlineReminderLog> TaskDeadlineReminderLogs { get; }
    
    // Module 4: Device Management & Deployment
    DbSet<Device> Devices { get; }
    DbSet<DeviceInstance> DeviceInstances { get; }
    DbSet<DeviceIdentifier> DeviceIdentifiers { get; }
    DbSet<DeviceDeploymentLog> DeviceDeploymentLogs { get; }
    DbSet<DeviceCredential> DeviceCredentials { get; }
    
    // Module 5: Reporting & Dashboard
    DbSet<ReportTemplate> ReportTemplates { get; }
    DbSet<Report> Reports { get; }
    DbSet<BrameLor.Domain.Entities.Dashboard> Dashboards { get; }
    DbSet<Widget> Widgets { get; }
    DbSet<ScheduledReport> ScheduledReports { get; }
    DbSet<IncomingDocument> IncomingDocuments { get; }
    DbSet<ProcessedMail> ProcessedMails { get; }
    DbSet<MlTrainingRecord> MlTrainingRecords { get; }
    DbSet<MlModelMetadata> MlModelMetadata { get; }
    DbSet<OneCContractTransaction> OneCContractTransactions { get; }
    DbSet<ProjectContractLink> ProjectContractLinks { get; }
    DbSet<ProjectPlannedPayment> ProjectPlannedPayments { get; }

    /// <summary>
    /// Writes the pending changes of tracked entities in one call and, as in Entity Framework,
    /// returns the number of state entries written.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken);
}
