using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.ML;

/// <summary>
/// Метаданные модели, сохраняемые в JSON-файле.
/// </summary>
public class ModelMetadataLocal
{
    public int TrainingRecordCount { get; set; }
    public DateTime TrainedAt { get; set; }
    /// <summary>
    /// Tie-breaker in IsWorseThan, used only when record counts are equal; TrainedAt and ModelHash
    /// play no part in the comparison.
    /// </summary>
    public DateTime LatestTrainingDataDate { get; set; }
    public string ModelHash { get; set; } = string.Empty;

    /// <summary>
    /// Возвращает true, если данная модель хуже модели other.
    /// Логика: больше записей = лучше; при равенстве — более свежие данные = лучше.
    /// </summary>
    public bool IsWorseThan(ModelMetadataLocal other)
    {
        // More training records always wins, whatever the dates: with 100 records here and 120 in
        // other, this returns true.
        if (other.TrainingRecordCount > TrainingRecordCount)
        {
            return true;
        }

        // With equal counts, e.g. 100 each, the later LatestTrainingDataDate wins; equal counts
        // and equal dates give false in both directions.
        if (other.TrainingRecordCount == TrainingRecordCount &&
            other.LatestTrainingDataDate > LatestTrainingDataDate)
        {
            return true;
        }

        return false;
    }

    public static ModelMetadataLocal? Load(string metadataPath, ILogger? logger = null)
    {
        try
        {
            // A missing file returns null, just like a failed read, so callers cannot tell the two
            // apart.
            if (!System.IO.File.Exists(metadataPath))
            {
                return null;
            }

            var json = System.IO.File.ReadAllText(metadataPath);
            return JsonSerializer.Deserialize<ModelMetadataLocal>(json);
        }
        catch (Exception ex)
        {
            // Read or parse errors are swallowed and logged only when a logger is passed.
            logger?.LogWarning(ex, "ML: Не удалось загрузить метаданные модели из {Path}", metadataPath);
            return null;
        }
    }

    public void Save(string metadataPath, ILogger? logger = null)
    {
        try
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(metadataPath, json);
        }
        catch (Exception ex)
        {
            // Write failures are not rethrown, so the caller gets no signal beyond this log entry.
            logger?.LogError(ex, "ML: Не удалось сохранить метаданные модели в {Path}", metadataPath);
        }
    }
}
