using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using Npgsql;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Backups of the server's own database with the installed PostgreSQL client tools, in the folder
/// Backups:Path: pg_dump in custom format (-Fc), pg_restore --list of the newest archive to verify
/// it, and pg_restore of a chosen archive back into the database. Hangfire's own schema is left out,
/// as its queue belongs to the running server. Each run is a background job in a separate process,
/// polled by its id (kept in memory while the server runs); each finished run is one JSON line of
/// the journal backup-postgres-bt.log, and the newest backup's meta is last-backup.json.
/// </summary>
public class DatabaseBackupService : IDatabaseBackupService
{
    public const string JournalFileName = "backup-postgres-bt.log";
    private const string MetaFileName = "last-backup.json";
    private const string ArchivePattern = "*.dump";
    private const string BackupType = "full";
    private const string HangfireSchema = "hangfire";

    private readonly string _folder;
    private readonly NpgsqlConnectionStringBuilder _database;
    private readonly ILogger<DatabaseBackupService> _logger;
    private readonly ConcurrentDictionary<string, BackupJob> _jobs = new();
    private readonly SemaphoreSlim _journalLock = new(1, 1);

    public DatabaseBackupService(IConfiguration configuration, IWebHostEnvironment environment, ILogger<DatabaseBackupService> logger)
    {
        // A relative Backups:Path is taken under the content root. An absolute path replaces the
        // content root entirely.
        _folder = Path.Combine(environment.ContentRootPath, configuration["Backups:Path"] ?? "App_Data/backups");
        _database = new NpgsqlConnectionStringBuilder(configuration.GetConnectionString("DefaultConnection"));
        _logger = logger;
        Directory.CreateDirectory(_folder);
    }

    public async Task<IReadOnlyList<DatabaseBackupDto>> ListBackupsAsync(CancellationToken cancellationToken = default)
    {
        // The journal is kept in append order, so Last() takes the newest verify entry for each
        // file.
        var verifications = (await ReadJournalAsync(cancellationToken))
            .Where(e => e.Operation == "verify")
            .GroupBy(e => e.File)
            .ToDictionary(g => g.Key, g => g.Last());
        return new DirectoryInfo(_folder).GetFiles(ArchivePattern)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => verifications.TryGetValue(f.Name, out var v)
                ? new DatabaseBackupDto(f.Name, f.Length, f.LastWriteTimeUtc, BackupType, v.Level == "Info" ? "OK" : "Failed", v.Utc)
                : new DatabaseBackupDto(f.Name, f.Length, f.LastWriteTimeUtc, BackupType, "NotVerified", null))
            .ToList();
    }

    public async Task<BackupMetaDto?> GetLastBackupMetaAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(_folder, MetaFileName);
        if (!File.Exists(path))
            return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<BackupMetaDto>(stream, cancellationToken: cancellationToken);
    }

    public async Task<IReadOnlyList<DatabaseBackupJournalEntryDto>> GetJournalAsync(int tail = 100, CancellationToken cancellationToken = default)
    {
        var entries = await ReadJournalAsync(cancellationToken);
        // Only the newest tail entries are kept. A tail at or above the count returns all entries;
        // a tail of zero or less returns none.
        return entries.Skip(Math.Max(0, entries.Count - tail)).ToList();
    }

    public async Task<DatabaseBackupJobDto> StartBackupAsync(CancellationToken cancellationToken = default)
    {
        // The timestamp is UTC down to milliseconds, so two backups started in the same second
        // still get distinct file names.
        var fileName = $"{_database.Database}-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}.dump";
        var job = await StartAsync("backup", fileName, async () =>
        {
            var path = Path.Combine(_folder, fileName);
            await RunToolAsync("pg_dump", ["--format=custom", $"--exclude-schema={HangfireSchema}", "--file", path, .. ConnectionArguments()]);
            return (new FileInfo(path).Length, null);
        }, cancellationToken);
        return ToBackupDto(job);
    }

    public Task<DatabaseBackupJobDto> GetBackupJobStatusAsync(string jobId, CancellationToken cancellationToken = default) =>
        Task.FromResult(ToBackupDto(Find(jobId, "backup")));

    public async Task<DatabaseBackupJobDto> StartVerifyAsync(CancellationToken cancellationToken = default)
    {
        // The newest archive is picked by last write time. With no archive a job is still created,
        // and it then fails inside the run.
        var newest = new DirectoryInfo(_folder).GetFiles(ArchivePattern).MaxBy(f => f.LastWriteTimeUtc);
        var job = await StartAsync("verify", newest?.Name ?? string.Empty, async () =>
        {
            if (newest == null)
                throw new InvalidOperationException("Нет ни одной резервной копии для проверки.");
            var listing = await RunToolAsync("pg_restore", ["--list", newest.FullName]);
            // In pg_restore --list output, comment lines start with ';'. Only non-empty lines
            // without it are counted as archive objects.
            var objects = listing.Split('\n').Count(l => l.Length > 0 && !l.StartsWith(';'));
            return (newest.Length, (string?)$"{objects} объектов в архиве");
        }, cancellationToken);
        return ToBackupDto(job);
    }

    public Task<DatabaseBackupJobDto> GetVerifyJobStatusAsync(string jobId, CancellationToken cancellationToken = default) =>
        Task.FromResult(ToBackupDto(Find(jobId, "verify")));

    public async Task<DatabaseRestoreJobDto> StartRestoreAsync(string fileName, CancellationToken cancellationToken = default)
    {
        // Only the last path segment of the given name is kept, so the archive is always looked up
        // in the backup folder.
        var path = Path.Combine(_folder, Path.GetFileName(fileName ?? string.Empty));
        if (!File.Exists(path))
            throw new NotFoundException($"Резервная копия '{fileName}' не найдена.");
        var job = await StartAsync("restore", Path.GetFileName(path), async () =>
        {
            // --clean --if-exists drops objects before recreating them. --single-transaction makes
            // a failed restore roll back as a whole.
            await RunToolAsync("pg_restore", ["--clean", "--if-exists", "--no-owner", "--no-privileges", "--single-transaction", .. ConnectionArguments(), path]);
            return (new FileInfo(path).Length, null);
        }, cancellationToken);
        var dto = ToBackupDto(job);
        return new DatabaseRestoreJobDto(dto.JobId, dto.Phase, dto.ProgressPercent, dto.EstimatedTotalSec, dto.Status, dto.Message, dto.StartedUtc, dto.UpdatedUtc);
    }

    public Task<DatabaseRestoreJobDto> GetRestoreJobStatusAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var dto = ToBackupDto(Find(jobId, "restore"));
        return Task.FromResult(new DatabaseRestoreJobDto(dto.JobId, dto.Phase, dto.ProgressPercent, dto.EstimatedTotalSec, dto.Status, dto.Message, dto.StartedUtc, dto.UpdatedUtc));
    }

    private sealed class BackupJob
    {
        public required string Id { get; init; }
        public required string Operation { get; init; }
        public required string File { get; init; }
        public required int EstimatedTotalSec { get; init; }
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        public string Status { get; set; } = "Running";
        public string? Message { get; set; }
    }

    /// <summary>Starts the work off the request; a run's estimate is the last successful one's duration.</summary>
    private async Task<BackupJob> StartAsync(string operation, string file, Func<Task<(long Size, string? Message)>> work, CancellationToken cancellationToken)
    {
        // The estimate comes from the last successful run of the same operation. With no such run
        // it is 0, and progress then stays at 0 while running.
        var last = (await ReadJournalAsync(cancellationToken)).LastOrDefault(e => e.Operation == operation && e.Level == "Info");
        var job = new BackupJob { Id = Guid.NewGuid().ToString("N"), Operation = operation, File = file, EstimatedTotalSec = (int)Math.Ceiling(last?.DurationSec ?? 0) };
        _jobs[job.Id] = job;
        // The run is not tied to the request or its token, so it continues after the request has
        // returned.
        _ = Task.Run(async () =>
        {
            long size = 0;
            try
            {
                (size, job.Message) = await work();
                job.Status = "Succeeded";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Резервное копирование: {Operation} {File} не выполнено", operation, file);
                job.Status = "Failed";
                job.Message = ex.Message;
            }
            job.UpdatedUtc = DateTime.UtcNow;
            var duration = (job.UpdatedUtc - job.StartedUtc).TotalSeconds;
            // last-backup.json is rewritten only after a successful backup. Verify, restore and
            // failed runs leave it untouched.
            if (operation == "backup" && job.Status == "Succeeded")
                await File.WriteAllTextAsync(Path.Combine(_folder, MetaFileName),
                    JsonSerializer.Serialize(new BackupMetaDto(job.UpdatedUtc, file, size, duration, BackupType)));
            // Every finished run, successful or not, appends one line. Its message falls back to
            // the status when the run gave none.
            await AppendJournalAsync(new DatabaseBackupJournalEntryDto(job.UpdatedUtc, job.Status == "Succeeded" ? "Info" : "Error",
                operation, file, size, duration, "api", job.Message ?? job.Status, BackupType));
        });
        return job;
    }

    /// <summary>
    /// An id that belongs to a different operation is reported as not found, the same as an unknown
    /// id.
    /// </summary>
    private BackupJob Find(string jobId, string operation) =>
        _jobs.TryGetValue(jobId, out var job) && job.Operation == operation
            ? job
            : throw new NotFoundException($"Задача '{jobId}' не найдена.");

    private static DatabaseBackupJobDto ToBackupDto(BackupJob job)
    {
        var running = job.Status == "Running";
        var elapsed = (DateTime.UtcNow - job.StartedUtc).TotalSeconds;
        // While running, progress is elapsed time over the estimate, capped at 99. For example, 30
        // s into a run estimated at 60 s shows 50. A finished run shows 100.
        var progress = !running ? 100 : job.EstimatedTotalSec > 0 ? (int)Math.Min(99, elapsed * 100 / job.EstimatedTotalSec) : 0;
        return new DatabaseBackupJobDto(job.Id, running ? job.Operation : "Done", progress, job.EstimatedTotalSec, job.Status,
            job.Message, job.StartedUtc, running ? DateTime.UtcNow : job.UpdatedUtc);
    }

    /// <summary>
    /// A missing host falls back to localhost, and a missing user or database is passed as an empty
    /// string.
    /// </summary>
    private string[] ConnectionArguments() =>
        ["--host", _database.Host ?? "localhost", "--port", _database.Port.ToString(), "--username", _database.Username ?? string.Empty, "--dbname", _database.Database ?? string.Empty];

    /// <summary>Runs a PostgreSQL tool and returns its output; a non-zero exit throws with its error text.</summary>
    private async Task<string> RunToolAsync(string tool, string[] arguments)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        // The tool takes the password from PGPASSWORD rather than from its arguments.
        start.Environment["PGPASSWORD"] = _database.Password ?? string.Empty;
        using var process = Process.Start(start)!;
        // Both streams are drained while the tool runs. Waiting first could block the tool on a
        // full pipe, and WaitForExitAsync would then never return.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{tool}: {(await error).Trim()}");
        return await output;
    }

    private async Task<List<DatabaseBackupJournalEntryDto>> ReadJournalAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(_folder, JournalFileName);
        if (!File.Exists(path))
            return new();
        // Reads take the same lock as appends, so a line still being written is never read. Before
        // the first append there is no file, and the result is an empty list.
        await _journalLock.WaitAsync(cancellationToken);
        try
        {
            return (await File.ReadAllLinesAsync(path, cancellationToken))
                .Where(l => l.StartsWith('{'))
                .Select(l => JsonSerializer.Deserialize<DatabaseBackupJournalEntryDto>(l)!)
                .ToList();
        }
        finally
        {
            _journalLock.Release();
        }
    }

    private async Task AppendJournalAsync(DatabaseBackupJournalEntryDto entry)
    {
        // The append takes no cancellation token, so a finished run is always recorded.
        await _journalLock.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(Path.Combine(_folder, JournalFileName), JsonSerializer.Serialize(entry) + Environment.NewLine);
        }
        finally
        {
            _journalLock.Release();
        }
    }
}
