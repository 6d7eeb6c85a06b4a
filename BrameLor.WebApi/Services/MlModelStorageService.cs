using BrameLor.Application.Common.Interfaces;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Keeps the mail classifier's uploaded models as files in one folder (MlModelStorage:RootPath,
/// relative to the content root).
/// </summary>
public class MlModelStorageService : IMlModelStorageService
{
    private readonly string _root;

    public MlModelStorageService(IConfiguration configuration, IWebHostEnvironment environment) =>
        _root = Path.Combine(environment.ContentRootPath, configuration["MlModelStorage:RootPath"] ?? "App_Data/ml-models");

    public async Task SaveModelAsync(Stream modelStream, string fileName, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_root);
        var path = PathOf(fileName);
        var temporary = path + ".tmp";
        await using (var file = File.Create(temporary))
            await modelStream.CopyToAsync(file, cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    public Stream? GetModelStream(string fileName) => ModelFileExists(fileName) ? File.OpenRead(PathOf(fileName)) : null;

    public bool ModelFileExists(string fileName) => File.Exists(PathOf(fileName));

    // Only the file name counts, so a name cannot reach outside the folder.
    private string PathOf(string fileName) => Path.Combine(_root, Path.GetFileName(fileName));
}
