using System.Text.Json.Serialization;
using BrameLor.Application;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Configuration;
using BrameLor.Application.Finance.Common;
using BrameLor.Application.Licensing;
using BrameLor.Application.Devices;
using BrameLor.Application.TimeTracking.Exports;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Stubs.Directory;
using BrameLor.Stubs.OneC;
using BrameLor.WebApi;
using BrameLor.WebApi.Data;
using BrameLor.WebApi.Endpoints;
using BrameLor.WebApi.Hubs;
using BrameLor.WebApi.Services;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Services.AddApplication();
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddProblemDetails();
builder.Services.AddExceptionHandler<ApiExceptionHandler>();
// Endpoint JSON accepts quoted numbers, so "42" binds to a numeric 42.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.NumberHandling = JsonNumberHandling.AllowReadingFromString);

// Data
builder.Services.AddDbContext<ApplicationDbContext>((sp, o) =>
    o.UseNpgsql(sp.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection")));
// The interface resolves to the same scoped instance, so both share one change tracker and one
// SaveChanges.
builder.Services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());

// Sign-in, the current user and the licence
var jwt = configuration.GetSection("Jwt").Get<JwtSettings>() ?? new JwtSettings();
// The key path is relative to the content root. The same key instance is registered below and set
// as the token validation key.
var signingKey = new RsaSecurityKey(JwtTokenGenerator.LoadOrCreateKey(Path.Combine(builder.Environment.ContentRootPath, jwt.SigningKeyPath)));
builder.Services.AddSingleton(jwt);
builder.Services.AddSingleton(signingKey);
builder.Services.AddSingleton<IJwtTokenGenerator, JwtTokenGenerator>();
builder.Services.AddScoped<CurrentUserService>();
// Same scoped instance behind both registrations.
builder.Services.AddScoped<ICurrentUserService>(sp => sp.GetRequiredService<CurrentUserService>());
builder.Services.AddScoped<IPasswordHasher<User>, PasswordHasher<User>>();
builder.Services.AddScoped<IAuditLogService, AuditLogService>();
builder.Services.AddSingleton<ILicenseClock, SystemLicenseClock>();
builder.Services.AddSingleton<ILicenseService, LicenseService>();
builder.Services.AddSingleton<FileDirectory>();
// Both directory interfaces share the one FileDirectory singleton.
builder.Services.AddSingleton<IAdAuthenticationService>(sp => sp.GetRequiredService<FileDirectory>());
builder.Services.AddSingleton<IAdUserLookupService>(sp => sp.GetRequiredService<FileDirectory>());
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o =>
    {
        // Claim names stay as written in the token, which the name and role claim types and
        // SubjectUserIdProvider look up.
        o.MapInboundClaims = false;
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = jwt.Issuer,
            ValidAudience = jwt.Audience,
            IssuerSigningKey = signingKey,
            NameClaimType = JwtClaims.Name,
            RoleClaimType = JwtClaims.Role
        };
        // SignalR clients pass the token in the query string.
        o.Events = new JwtBearerEvents
        {
            OnMessageReceived = context =>
            {
                var token = context.Request.Query["access_token"];
                // Only hub paths take the query token, so the REST endpoints ignore an
                // access_token in the query.
                if (!string.IsNullOrEmpty(token) && context.HttpContext.Request.Path.StartsWithSegments("/hubs"))
                    context.Token = token;
                return Task.CompletedTask;
            }
        };
    })
    .AddScheme<AuthenticationSchemeOptions, WindowsSignInHandler>(WindowsSignInHandler.SchemeName, null);
// Authentication must run before authorization in the pipeline below.
builder.Services.AddAuthorization();

// Project permissions, 1C:Accounting (a stand-in reading a data file) and the mail classifier's models
builder.Services.AddScoped<IProjectAuthorizationService, ProjectAuthorizationService>();
builder.Services.AddScoped<ITaskAuthorizationService, TaskAuthorizationService>();
builder.Services.Configure<OneCIntegrationSettings>(configuration.GetSection(OneCIntegrationSettings.SectionName));
builder.Services.AddSingleton<IOneCClient, FileOneCClient>();
builder.Services.AddSingleton<IMlModelStorageService, MlModelStorageService>();

// Realtime: the notifications and chat hubs, and what pushes through them
builder.Services.AddSignalR();
// The last registration wins on resolution, so this replaces SignalR's default user id provider.
builder.Services.AddSingleton<IUserIdProvider, SubjectUserIdProvider>();
// Singleton: hub instances are per call, so the connection map must outlive them.
builder.Services.AddSingleton<ClientInstanceConnections>();
builder.Services.AddScoped<IVFSNotificationService, VFSNotificationService>();
builder.Services.AddScoped<ICommunicationNotificationService, CommunicationNotificationService>();
builder.Services.AddSingleton<IDeviceOnlineSystemInfoRequestService, DeviceOnlineSystemInfoRequestService>();
builder.Services.Configure<ChatSettings>(configuration.GetSection(ChatSettings.SectionName));

// Recurring work runs on Hangfire, kept in the same database.
builder.Services.AddHangfire((sp, config) => config.UsePostgreSqlStorage(o =>
    o.UseNpgsqlConnection(sp.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection"))));
// Recurring jobs are executed in this same process.
builder.Services.AddHangfireServer();
builder.Services.AddSingleton<ReportExportService>();
builder.Services.AddScoped<IScheduledReportJobService, ScheduledReportJobService>();
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddScoped<TaskDeadlineReminderJobService>();
builder.Services.AddScoped<ITaskDeadlineReminderJobService>(sp => sp.GetRequiredService<TaskDeadlineReminderJobService>());

// Administration: backups, recurring jobs and the file cache's statistics
builder.Services.AddSingleton<IDatabaseBackupService, DatabaseBackupService>();
builder.Services.AddSingleton<IHangfireRecurringJobsInfo, HangfireRecurringJobsInfo>();
builder.Services.AddSingleton<IL3CacheService, L3CacheService>();

// The virtual file system: its tree, versions, locks and rights on the request's DbContext, the
// storage folder (Storage:RootPath), search over the database, and the runtime's metrics
builder.Services.AddScoped<IFileRepository, FileRepository>();
builder.Services.AddScoped<IVirtualFolderRepository, VirtualFolderRepository>();
builder.Services.AddScoped<IFileVersionRepository, FileVersionRepository>();
builder.Services.AddScoped<IFileLockRepository, FileLockRepository>();
builder.Services.AddScoped<IFilePermissionService, FilePermissionService>();
builder.Services.AddScoped<IFileVersioningService, FileVersioningService>();
builder.Services.AddSingleton<IStorageAdapter, FolderStorageAdapter>();
builder.Services.AddSingleton<IStorageAdapterFactory, StorageAdapterFactory>();
builder.Services.AddScoped<IFileSearchService, FileSearchService>();
builder.Services.AddSingleton<IMetricsService, MetricsService>();

// Time tracking: the time report's xlsx export
builder.Services.AddSingleton<ITimeTrackingExcelExportService, TimeTrackingExcelExportService>();

var app = builder.Build();

// Seeding runs before any request is served. If it throws, the application does not start.
await DatabaseSeeder.SeedAsync(app.Services);

// First in the pipeline so it catches exceptions from everything after it.
app.UseExceptionHandler();
app.UseUpdateFeed();
app.UseAuthentication();
app.UseAuthorization();

// Anonymous and answering HEAD, so probes need no token.
app.MapMethods("/api/health", new[] { HttpMethods.Get, HttpMethods.Head }, () => Results.Ok(new { status = "Healthy" }))
    .AllowAnonymous();
app.MapAuthEndpoints();
app.MapLicenseEndpoints();
app.MapReportEndpoints();
app.MapReportDashboardEndpoints();
app.MapScheduledReportEndpoints();
app.MapFinanceEndpoints();
app.MapIncomingDocumentEndpoints();
app.MapMlEndpoints();
app.MapDeviceOnlineSystemInfoEndpoints();
app.MapChatEndpoints();
app.MapNotificationEndpoints();
app.MapTaskEndpoints();
app.MapChecklistEndpoints();
app.MapCommentEndpoints();
app.MapVfsEndpoints();
app.MapProjectEndpoints();
app.MapDashboardEndpoints();
app.MapLookupEndpoints();
// Both hubs sit under /hubs so the query-string token rule applies to them.
app.MapHub<NotificationHub>("/hubs/notifications");
app.MapHub<ChatHub>("/hubs/chat");
app.MapAdminEndpoints();
app.MapBandwidthTestEndpoints();
app.MapBugReportEndpoints();
app.MapTimeTrackingEndpoints();

// Recurring jobs
var recurringJobs = app.Services.GetRequiredService<IRecurringJobManager>();
// A missing section gives default settings.
var oneCSettings = configuration.GetSection(OneCIntegrationSettings.SectionName).Get<OneCIntegrationSettings>() ?? new OneCIntegrationSettings();
// Definitions persist in the database, so disabling must remove the job, or a stored schedule
// would keep running.
if (oneCSettings.Enabled)
    recurringJobs.AddOrUpdate<OneCFinanceSyncJob>(OneCFinanceSyncJob.JobId, job => job.RunAsync(CancellationToken.None), OneCFinanceSyncJob.Cron(oneCSettings.SyncIntervalMinutes));
else
    recurringJobs.RemoveIfExists(OneCFinanceSyncJob.JobId);
// The cron is read in the server's local time, not UTC.
recurringJobs.AddOrUpdate<TaskDeadlineReminderJobService>(TaskDeadlineReminderJobService.JobId, job => job.ProcessScanSlotAsync(CancellationToken.None),
    TaskDeadlineReminderJobService.Cron, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
// AddOrUpdate on every start overwrites the stored definition under the same id.
recurringJobs.AddOrUpdate<FileLockCleanupJob>(FileLockCleanupJob.JobId, job => job.RunAsync(CancellationToken.None), Cron.Minutely());

app.Run();

public partial class Program;
