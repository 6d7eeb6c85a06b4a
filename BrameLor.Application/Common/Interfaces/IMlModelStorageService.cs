/*
 * Saves model files from a stream asynchronously and reads or checks them synchronously, each
 * keyed by file name.
 */
namespace BrameLor.Application.Common.Interfaces;

/// <summary>Сохранение и чтение файлов ONNX-моделей.</summary>
public interface IMlModelStorageService
{
    Task SaveModelAsync(Stream modelStream, string fileName, CancellationToken cancellationToken = default);
    Stream? GetModelStream(string fileName);
    bool ModelFileExists(string fileName);
}
