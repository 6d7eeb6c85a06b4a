/*
 * Overwrites the values of existing global settings from a key-to-value map and saves them
 * together. Each key is looked up with its own query, and new keys are never created. A key with
 * no row throws NotFoundException, and since saving comes after the loop, no value from that call
 * is saved.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace BrameLor.Application.Settings.Commands.UpdateGlobalSettings;

public record UpdateGlobalSettingsCommand : IRequest
{
    public required Dictionary<string, string> Settings { get; init; }
}

public class UpdateGlobalSettingsCommandHandler : IRequestHandler<UpdateGlobalSettingsCommand>
{
    private readonly IApplicationDbContext _context;

    public UpdateGlobalSettingsCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task Handle(UpdateGlobalSettingsCommand request, CancellationToken cancellationToken)
    {
        foreach (var (key, value) in request.Settings)
        {
            var setting = await _context.GlobalSettings
                .FirstOrDefaultAsync(s => s.Key == key, cancellationToken);
            
            if (setting == null)
                throw new NotFoundException($"Настройка с ключом '{key}' не найдена.");

            setting.Value = value;
            // Each setting gets its own UtcNow reading, so timestamps within one call can differ
            // slightly.
            setting.UpdatedAt = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
