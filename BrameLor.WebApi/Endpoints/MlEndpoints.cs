using System.Globalization;
using System.Security.Cryptography;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Ml.Commands.SubmitTrainingBatch;
using BrameLor.Application.Ml.Commands.UploadModel;
using BrameLor.Application.Ml.Common;
using BrameLor.Application.Ml.Queries.GetModelMetadata;
using BrameLor.Application.Ml.Queries.GetTrainingData;
using BrameLor.Application.Ml.Queries.GetTrainingDataCount;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Endpoints;

/// <summary>The mail classifier: shared training data and the one active trained model.</summary>
public static class MlEndpoints
{
    /// <summary>
    /// Missing Records become an empty array, so the command never receives null.
    /// </summary>
    public record TrainingBatchRequest(TrainingRecordDto[]? Records, string? ClientId);

    public static IEndpointRouteBuilder MapMlEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/ml").RequireAuthorization();

        group.MapPost("training-data/batch", async (TrainingBatchRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new SubmitTrainingBatchCommand { Records = request.Records ?? [], SourceClientId = request.ClientId }, ct)));

        group.MapGet("training-data/count", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTrainingDataCountQuery(), ct)));

        // Omitted paging defaults to 2000 records from offset 0. Without afterDate, no date filter
        // is passed.
        group.MapGet("training-data", async (int? limit, int? offset, DateTime? afterDate, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTrainingDataQuery { Limit = limit ?? 2000, Offset = offset ?? 0, AfterDate = afterDate }, ct)));

        group.MapGet("model/metadata", async (ISender sender, CancellationToken ct) =>
            await sender.Send(new GetModelMetadataQuery(), ct) is { } metadata ? Results.Ok(metadata) : Results.NotFound());

        group.MapGet("model/download", async (IApplicationDbContext db, IMlModelStorageService storage, CancellationToken ct) =>
        {
            // Only the active model's file is served, as application/zip under its stored name. No
            // active row, or no stream from storage, gives 404.
            var fileName = await db.MlModelMetadata.Where(m => m.IsActive).Select(m => m.FileName).FirstOrDefaultAsync(ct);
            return fileName != null && storage.GetModelStream(fileName) is { } stream
                ? Results.File(stream, "application/zip", fileName)
                : Results.NotFound();
        });

        // Multipart: the model file and what it was trained on; its hash and size are taken here.
        // A model no better than the active one is refused with 409.
        group.MapPost("model/upload", async (HttpRequest http, ISender sender, CancellationToken ct) =>
        {
            if (!http.HasFormContentType)
                throw new BadHttpRequestException("Ожидается multipart/form-data.");
            var form = await http.ReadFormAsync(ct);
            var file = form.Files.GetFile("modelFile") ?? throw new BadHttpRequestException("Нет файла модели (modelFile).");
            // The file is opened twice. The first stream is hashed and disposed, and a fresh
            // stream from position 0 goes to the command. The hash is 64 lowercase hex characters.
            string hash;
            await using (var content = file.OpenReadStream())
                hash = Convert.ToHexString(await SHA256.HashDataAsync(content, ct)).ToLowerInvariant();
            await using var model = file.OpenReadStream();
            // A missing or non-integer trainingRecordCount becomes 0. Both dates are required, and
            // a bad one fails with 400. An empty sourceClientId becomes null. A null result means
            // the model was refused and answers 409.
            var metadata = await sender.Send(new UploadModelCommand
            {
                TrainingRecordCount = int.TryParse(form["trainingRecordCount"], out var count) ? count : 0,
                TrainedAt = ParseDate(form["trainedAt"]),
                LatestTrainingDataDate = ParseDate(form["latestTrainingDataDate"]),
                ModelHash = hash,
                ModelSizeBytes = file.Length,
                ModelStream = model,
                SourceClientId = string.IsNullOrEmpty(form["sourceClientId"]) ? null : form["sourceClientId"].ToString()
            }, ct);
            return Results.Ok(metadata ?? throw new ConflictException("Модель не лучше текущей на сервере."));
        });

        return app;
    }

    /// <summary>
    /// Parsing uses the invariant culture. A value without an offset is taken as UTC, and one with
    /// an offset is converted: 10:00+03:00 becomes 07:00 UTC. Null, empty or unparsable input
    /// throws 400.
    /// </summary>
    private static DateTime ParseDate(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
            ? date
            : throw new BadHttpRequestException($"Неверная дата: '{value}'.");
}
