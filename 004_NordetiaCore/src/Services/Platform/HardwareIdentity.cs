/*
 * Holds identifying values for the machine's hardware, operating system and network address as
 * settable strings. Nothing here fills in or checks them, and all start null.
 */
using System.Security.Cryptography;
using NLog;

#pragma warning restore CA1416 // Validate platform compatibility
namespace Nordetia.Core.Services.Platform
{
    public class HardwareIdentity
    {
        public HardwareIdentity()
        { 
        }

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
