using BrameLor.Application.Common.Interfaces;
using MediatR;

namespace BrameLor.Application.VFS.Commands.DeleteFile;

/// <summary>
/// Тип удалённого элемента.
/// </summary>
public enum DeletedItemType
{
    /// <summary>
    /// File is 0, so an unset or default value reads as File.
    /// </summary>
    File = 0,
    Directory = 1
}
