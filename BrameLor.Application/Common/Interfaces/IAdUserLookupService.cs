/*
 * Looks up an AdUser by Windows identity name, yielding it or null.
 */
using BrameLor.Application.Common.Models;

namespace BrameLor.Application.Common.Interfaces;

public interface IAdUserLookupService
{
    Task<AdUser?> FindByWindowsIdentityAsync(string windowsIdentityName);
}
