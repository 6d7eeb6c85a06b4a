using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Entities.Communication;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using DashboardEntity = BrameLor.Domain.Entities.Dashboard;
using FileEntity = BrameLor.Domain.Entities.File;
using TaskEntity = BrameLor.Domain.Entities.Task;
using TaskStatus = BrameLor.Domain.Entities.TaskStatus;

namespace BrameLor.WebApi.Data;

/// <summary>
/// The Application's data on PostgreSQL. Keys and relations follow the conventions except where
/// configured below; every DateTime is stored and read as UTC.
/// </summary>
public class ApplicationDbContext : DbContext, IApplicationDbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options) { }

    public DbSet<User> Users => Set<User>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<TaskEntity> Tasks => Set<TaskEntity>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<ProjectMember> ProjectMembers => Set<ProjectMember>();
    public DbSet<TaskStatus> TaskStatuses => Set<TaskStatus>();
    public DbSet<Priority> Priorities => Set<Priority>();
    public DbSet<Checklist> Checklists => Set<Checklist>();
    public DbSet<ChecklistItem> ChecklistItems => Set<ChecklistItem>();
    public DbSet<TaskActivity> TaskActivities => Set<TaskActivity>();
    public DbSet<ProjectActivity> ProjectActivities => Set<ProjectActivity>();
    public DbSet<Comment> Comments => Set<Comment>();
    public DbSet<CommentReaction> CommentReactions => Set<CommentReaction>();
    public DbSet<CommentAttachment> CommentAttachments => Set<CommentAttachment>();
    public DbSet<TaskViewState> TaskViewStates => Set<TaskViewState>();
    public DbSet<FileEntity> Files => Set<FileEntity>();
    public DbSet<FileVersion> FileVersions => Set<FileVersion>();
    public DbSet<FileLock> FileLocks => Set<FileLock>();
    public DbSet<VirtualFolder> VirtualFolders => Set<VirtualFolder>();
    public DbSet<FileLocation> FileLocations => Set<FileLocation>();
    public DbSet<TaskFile> TaskFiles => Set<TaskFile>();
    public DbSet<FilePermission> FilePermissions => Set<FilePermission>();
    public DbSet<VfsEventLog> VfsEventLogs => Set<VfsEventLog>();
    public DbSet<Chat> Chats => Set<Chat>();
    public DbSet<ChatMember> ChatMembers => Set<ChatMember>();
    public DbSet<ChatMessage> ChatMessages => Set<ChatMessage>();
    public DbSet<ChatMessageAttachment> ChatMessageAttachments => Set<ChatMessageAttachment>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<UserSubscription> UserSubscriptions => Set<UserSubscription>();
    public DbSet<PushSubscription> PushSubscriptions => Set<PushSubscription>();
    public DbSet<TimeLogEntry> TimeLogEntries => Set<TimeLogEntry>();
    public DbSet<Screenshot> Screenshots => Set<Screenshot>();
    public DbSet<UserScreenshotSetting> UserScreenshotSettings => Set<UserScreenshotSetting>();
    public DbSet<GlobalSetting> GlobalSettings => Set<GlobalSetting>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<UserGroup> UserGroups => Set<UserGroup>();
    public DbSet<UserGroupMember> UserGroupMembers => Set<UserGroupMember>();
    public DbSet<ProjectGroupAccess> ProjectGroupAccesses => Set<ProjectGroupAccess>();
    public DbSet<TaskGroupAssignment> TaskGroupAssignments => Set<TaskGroupAssignment>();
    public DbSet<TaskAuditor> TaskAuditors => Set<TaskAuditor>();
    public DbSet<TaskAssignee> TaskAssignees => Set<TaskAssignee>();
    public DbSet<TaskDeadlineReminderLog> TaskDeadlineReminderLogs => Set<TaskDeadlineReminderLog>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<DeviceInstance> DeviceInstances => Set<DeviceInstance>();
    public DbSet<DeviceIdentifier> DeviceIdentifiers => Set<DeviceIdentifier>();
    public DbSet<DeviceDeploymentLog> DeviceDeploymentLogs => Set<DeviceDeploymentLog>();
    public DbSet<DeviceCredential> DeviceCredentials => Set<DeviceCredential>();
    public DbSet<ReportTemplate> ReportTemplates => Set<ReportTemplate>();
    public DbSet<Report> Reports => Set<Report>();
    public DbSet<DashboardEntity> Dashboards => Set<DashboardEntity>();
    public DbSet<Widget> Widgets => Set<Widget>();
    public DbSet<ScheduledReport> ScheduledReports => Set<ScheduledReport>();
    public DbSet<IncomingDocument> IncomingDocuments => Set<IncomingDocument>();
    public DbSet<ProcessedMail> ProcessedMails => Set<ProcessedMail>();
    public DbSet<MlTrainingRecord> MlTrainingRecords => Set<MlTrainingRecord>();
    public DbSet<MlModelMetadata> MlModelMetadata => Set<MlModelMetadata>();
    public DbSet<OneCContractTransaction> OneCContractTransactions => Set<OneCContractTransaction>();
    public DbSet<ProjectContractLink> ProjectContractLinks => Set<ProjectContractLink>();
    public DbSet<ProjectPlannedPayment> ProjectPlannedPayments => Set<ProjectPlannedPayment>();

    /// <summary>
    /// Local values are shifted to UTC, so 12:00 Local on a UTC+3 server is stored as 09:00.
    /// Unspecified values are only relabelled, so 12:00 is stored as 12:00 UTC.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // PostgreSQL keeps timestamps with time zone as UTC; values of another kind are taken as UTC.
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // PostgreSQL allows many NULLs in a unique index, so many users may have no AdGuid.
        b.Entity<User>().HasIndex(u => u.AdGuid).IsUnique();
        b.Entity<User>().HasIndex(u => u.Email).IsUnique();

        // Composite keys here reject a duplicate pair outright instead of adding a second row.
        b.Entity<UserRole>().HasKey(ur => new { ur.UserId, ur.RoleId });
        b.Entity<RolePermission>().HasKey(rp => new { rp.RoleId, rp.PermissionId });
        b.Entity<Role>().HasIndex(r => r.Name).IsUnique();

        b.Entity<ProjectMember>().HasKey(pm => new { pm.ProjectId, pm.UserId });
        // RoleId is a non-nullable int, so the relation is required, and by EF Core convention
        // deleting a role cascades to the memberships that use it.
        b.Entity<ProjectMember>().HasOne(pm => pm.ProjectRole).WithMany().HasForeignKey(pm => pm.RoleId);

        b.Entity<TaskAssignee>().HasKey(ta => new { ta.TaskId, ta.UserId });
        b.Entity<TaskAuditor>().HasKey(ta => new { ta.TaskId, ta.UserId });
        b.Entity<TaskViewState>().HasKey(v => new { v.TaskId, v.UserId });
        b.Entity<TaskFile>().HasKey(tf => new { tf.TaskId, tf.FileId });
        // A second reminder with the same key fails on insert; this is what stops double sending.
        b.Entity<TaskDeadlineReminderLog>().HasIndex(l => l.IdempotencyKey).IsUnique();

        // A task's comments, checklists and view states go with it.
        b.Entity<Comment>().HasOne<TaskEntity>().WithMany().HasForeignKey(c => c.TaskId);
        b.Entity<Checklist>().HasOne<TaskEntity>().WithMany().HasForeignKey(c => c.TaskId);
        b.Entity<TaskViewState>().HasOne<TaskEntity>().WithMany().HasForeignKey(v => v.TaskId);
        // Replies point at their parent through ParentCommentId, with no navigation back to the
        // parent.
        b.Entity<Comment>().HasMany(c => c.Replies).WithOne().HasForeignKey(c => c.ParentCommentId);
        // A user can add each reaction type to a comment only once.
        b.Entity<CommentReaction>().HasIndex(r => new { r.CommentId, r.UserId, r.ReactionType }).IsUnique();

        b.Entity<FileEntity>().HasOne(f => f.Lock).WithOne(l => l.File).HasForeignKey<FileLock>(l => l.FileId);
        // At most one lock per file, so inserting a second lock fails instead of replacing the
        // first.
        b.Entity<FileLock>().HasIndex(l => l.FileId).IsUnique();
        // Two saves that compute the same next VersionNumber for one file collide, and the second
        // fails.
        b.Entity<FileVersion>().HasIndex(v => new { v.FileId, v.VersionNumber }).IsUnique();

        b.Entity<ChatMember>().HasKey(cm => new { cm.ChatId, cm.UserId });
        // Every reference to a message must carry both Id and SentAt, as the parent and attachment
        // keys do.
        b.Entity<ChatMessage>().HasKey(m => new { m.Id, m.SentAt });
        // EF Core does not generate parts of a composite key by convention; without this line,
        // callers would have to set Id themselves.
        b.Entity<ChatMessage>().Property(m => m.Id).ValueGeneratedOnAdd();
        // Optional, so a top-level message leaves both ParentMessageId and ParentMessageSentAt
        // null.
        b.Entity<ChatMessage>().HasOne<ChatMessage>().WithMany()
            .HasForeignKey(m => new { m.ParentMessageId, m.ParentMessageSentAt }).IsRequired(false);
        b.Entity<ChatMessage>().HasMany(m => m.Attachments).WithOne()
            .HasForeignKey(a => new { a.MessageId, a.MessageSentAt });

        b.Entity<UserSubscription>().HasKey(s => new { s.UserId, s.NotificationType });
        // One push subscription per user and endpoint.
        b.Entity<PushSubscription>().HasIndex(s => new { s.UserId, s.Endpoint }).IsUnique();

        // These types have no Id property, so their key is named here; without it, EF Core would
        // reject the model.
        b.Entity<UserScreenshotSetting>().HasKey(s => s.UserId);
        b.Entity<GlobalSetting>().HasKey(s => s.Key);
        b.Entity<ProcessedMail>().HasKey(m => m.MessageId);

        b.Entity<UserGroup>().HasIndex(g => g.Name).IsUnique();
        // Group membership, project access and task assignment each allow one row per pair.
        b.Entity<UserGroupMember>().HasIndex(m => new { m.UserGroupId, m.UserId }).IsUnique();
        b.Entity<ProjectGroupAccess>().HasIndex(a => new { a.ProjectId, a.UserGroupId }).IsUnique();
        b.Entity<TaskGroupAssignment>().HasIndex(a => new { a.TaskId, a.UserGroupId }).IsUnique();

        // GeneratedBy does not match EF Core's foreign key naming, so without this line EF Core
        // would add a shadow key column.
        b.Entity<Report>().HasOne(r => r.GeneratedByUser).WithMany().HasForeignKey(r => r.GeneratedBy);
        // TemplateId is nullable, so deleting a template clears it on reports instead of deleting
        // them.
        b.Entity<Report>().HasOne(r => r.Template).WithMany().HasForeignKey(r => r.TemplateId).OnDelete(DeleteBehavior.SetNull);

        // ProcessedMail is keyed by MessageId separately, so a message can appear in both tables.
        b.Entity<IncomingDocument>().HasIndex(d => d.MessageId).IsUnique();
        // A line synced again with the same four values must update the existing row; inserting it
        // again violates this index.
        b.Entity<OneCContractTransaction>()
            .HasIndex(t => new { t.OneCDocumentId, t.AccountCode, t.Direction, t.OneCContractId }).IsUnique();
        // A contract is linked to a project at most once.
        b.Entity<ProjectContractLink>().HasIndex(l => new { l.ProjectId, l.OneCContractId }).IsUnique();
    }

    /// <summary>
    /// Reading marks every value as UTC, whatever kind the provider returns, so no Local or
    /// Unspecified value reaches the Application.
    /// </summary>
    private sealed class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
        v => v.Kind == DateTimeKind.Utc ? v : v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : DateTime.SpecifyKind(v, DateTimeKind.Utc),
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
}
