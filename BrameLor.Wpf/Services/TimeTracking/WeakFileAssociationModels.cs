/*
 * Immutable records for one weak file-to-task link and for the best task match found for a file.
 */
using System;

namespace BrameLor.Wpf.Services.TimeTracking;

public record WeakFileAssociationEntry(
    string? VirtualPath,
    string FileName,
    int Strength,
    DateTime LastOpenedAt);

public record WeakFileAssociationMatch(
    Guid TaskId,
    Guid ProjectId,
    int Strength,
    WeakFileAssociationEntry Entry);
