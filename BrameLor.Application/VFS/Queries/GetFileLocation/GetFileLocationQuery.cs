/*
 * Query for a file by id that returns its project, path and name.
 */
using MediatR;

namespace BrameLor.Application.VFS.Queries.GetFileLocation;

public record GetFileLocationQuery(Guid FileId) : IRequest<FileLocationDto>;

public record FileLocationDto(Guid FileId, Guid? ProjectId, string Path, string Name);
