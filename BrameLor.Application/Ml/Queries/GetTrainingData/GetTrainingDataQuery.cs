using BrameLor.Application.Ml.Common;
using MediatR;

namespace BrameLor.Application.Ml.Queries.GetTrainingData;

/// <summary>
/// Запрос датасета обучения.
/// </summary>
public record GetTrainingDataQuery : IRequest<GetTrainingDataResult>
{
    /// <summary>Смещение выборки.</summary>
    public int Offset { get; init; }

    /// <summary>Максимум строк.</summary>
    public int Limit { get; init; } = 2000;

    /// <summary>Опционально: только данные после указанной даты.</summary>
    public DateTime? AfterDate { get; init; }
}

/// <summary>
/// Результат датасета обучения.
/// </summary>
public record GetTrainingDataResult
{
    /// <summary>
    /// Записи.
    /// </summary>
    public required TrainingRecordDto[] Records { get; init; }
    /// <summary>
    /// Общее количество записей.
    /// </summary>
    public int TotalCount { get; init; }
}
