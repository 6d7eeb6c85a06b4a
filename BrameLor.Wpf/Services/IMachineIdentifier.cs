/*
 * Returns machine id, hostname and OS version strings for the current computer.
 */
namespace BrameLor.Wpf.Services;

public interface IMachineIdentifier
{
    string GetMachineId();
    string GetHostname();
    string GetOSVersion();
}
