using System;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>Снимок последнего открытого файла VFS в интервале.</summary>
public record VfsFileActivitySnapshot(
    string VirtualPath,
    string FileName,
    Guid? ProjectId,
    DateTime OpenedAt);
