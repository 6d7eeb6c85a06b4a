using BrameLor.Wpf.Services.ML.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BrameLor.Wpf.Services.ML;

/// <summary>
/// Контекст базы данных для хранения данных ML
/// </summary>
public class MailClassifierDbContext : DbContext
{
    private readonly string _databasePath;

    /// <summary>
    /// Таблица данных обучения
    /// </summary>
    public DbSet<TrainingRecord> TrainingData => Set<TrainingRecord>();

    /// <summary>
    /// Таблица статистики исполнителей
    /// </summary>
    public DbSet<AssigneeStatsRecord> AssigneeStats => Set<AssigneeStatsRecord>();

    public MailClassifierDbContext(IConfiguration configuration)
    {
        // A relative configured value is combined under the local app-data folder below. For
        // example, "mail_ml.db" becomes "<LocalAppData>/BrameLor/mail_ml.db".
        var dbPath = configuration["MailRegistration:ML:DatabasePath"] ?? "mail_ml.db";

        // Сохраняем в локальной папке данных приложения
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrameLor");

        // The folder must exist before SQLite can create the file in it. CreateDirectory does
        // nothing if it already exists.
        Directory.CreateDirectory(appDataPath);
        _databasePath = Path.Combine(appDataPath, dbPath);
    }

    public MailClassifierDbContext(DbContextOptions<MailClassifierDbContext> options) : base(options)
    {
        // With an empty path, OnConfiguring adds nothing, and the supplied options decide the
        // provider.
        _databasePath = string.Empty;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options that were already supplied take precedence over the path-based SQLite setup.
        if (!optionsBuilder.IsConfigured && !string.IsNullOrEmpty(_databasePath))
        {
            optionsBuilder.UseSqlite($"Data Source={_databasePath}");
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Настройка таблиц
        modelBuilder.Entity<TrainingRecord>(entity =>
        {
            entity.HasIndex(e => e.CreatedAt);
            entity.HasIndex(e => e.Label);
            entity.HasIndex(e => e.IsSyncedToServer);
        });

        base.OnModelCreating(modelBuilder);
    }

    /// <summary>
    /// Создать таблицы, если они не существуют
    /// </summary>
    public void EnsureCreated()
    {
        Database.EnsureCreated();
        // This runs after EnsureCreated, because the ALTER needs the table to exist already.
        ApplyManualMigrations();
    }

    /// <summary>
    /// Ручные миграции для добавления полей
    /// </summary>
    private void ApplyManualMigrations()
    {
        // SQLite has no "ADD COLUMN IF NOT EXISTS", so any failure is treated as the column
        // already being present. Other errors are swallowed the same way.
        try
        {
            Database.ExecuteSqlRaw(@"ALTER TABLE TrainingData ADD COLUMN IsSyncedToServer INTEGER NOT NULL DEFAULT 0");
        }
        catch
        {
            // Колонка уже существует
        }
    }
}
