namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Причина, по которой серверное хранилище временно отказало в записи файла через виртуальный диск.
/// </summary>
public enum VfsStorageLimitKind
{
    /// <summary>Сервер отказал по суммарному размеру одного файла.</summary>
    FileTooLarge,

    /// <summary>Сервер отказал по общему месту в хранилище файлов или аккаунта.</summary>
    DiskFull,

    /// <summary>Сервер временно ограничил число запросов на запись.</summary>
    TooManyRequests
}
