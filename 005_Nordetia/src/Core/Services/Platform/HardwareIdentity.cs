/*
 * Holds string descriptors of a machine's hardware components, operating system version and IP
 * address as plain settable properties.
 */
namespace Nordetia.Core.Services.Platform
{
    public class HardwareIdentity
    {
        public string CpuId { get; set; }

        public string BiosId { get; set; }

        public string DiscId { get; set; }

        public string MotherboardId { get; set; }

        public string GraphicsCardId { get; set; }

        public string MacId { get; set; }

        public string OperatingSystemVersion { get; set; }

        public string IpAddress { get; set; }
    }
}
