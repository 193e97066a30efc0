/*
 * Supplies this machine's HardwareIdentity and an IP address string.
 */
namespace Nordetia.Core.Services.Platform
{
    public interface IHardwareIdentificationService
    {
        HardwareIdentity GetHardwareIdentity();
        string IpAddress { get; }
    }
}
