/*
 * Distinguishes a moved file (0) from a moved directory (1).
 */
using BrameLor.Application.Common.Interfaces;
using MediatR;

namespace BrameLor.Application.VFS.Commands.MoveFile;

public enum MovedItemType
{
    File = 0,
    Directory = 1
}
