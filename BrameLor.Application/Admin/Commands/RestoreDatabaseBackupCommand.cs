/*
 * Request to restore a named backup file, carrying a confirmation string and answered with the
 * restore job.
 */
using MediatR;
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Admin.Commands;

public record RestoreDatabaseBackupCommand(string FileName, string Confirm) : IRequest<DatabaseRestoreJobDto>;
