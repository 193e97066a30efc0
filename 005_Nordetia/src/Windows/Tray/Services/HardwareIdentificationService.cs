/*
 * Builds a machine identity record by querying WMI classes for CPU, BIOS, disk, baseboard, video
 * controller and network adapter properties, and by downloading the public IP address over HTTP.
 * GetHardwareIdentity calls each Get*Id helper once. Each helper reads its values through one of
 * the two Identifier overloads, which take a single property from the first suitable WMI instance,
 * and most helpers join several such reads with no separator. No state is kept between calls, so
 * every call repeats all the WMI queries and the web request.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Net;


using Nordetia.Core;
using Nordetia.Core.Services.Platform;


namespace Nordetia.Windows.Tray.Services
{
    public class HardwareIdentificationService : IHardwareIdentificationService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HardwareIdentity GetHardwareIdentity()
        {
            // IpAddress is a computed property, so reading it here starts a fresh HTTP download; a
            // failed download leaves an empty string instead of throwing.
            var hardwareIdentity = new HardwareIdentity
            {
                CpuId = GetCpuId(),
                BiosId = GetBiosId(),
                DiscId = GetDiscId(),
                MotherboardId = GetMotherboardId(),
                GraphicsCardId = GetGraphicsCardId(),
                MacId = GetMacId(),
                OperatingSystemVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                IpAddress = IpAddress
            };

            return hardwareIdentity;
        }

        #region General Identifier

        /// <summary>
        /// Only instances whose flag property renders as "True" qualify. The first of these whose
        /// target property reads without an exception wins; if reading throws, the loop moves on to
        /// the next qualifying instance. Returns empty when nothing qualifies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string Identifier(string wmiClass, string wmiProperty, string wmiMustBeTrue)
        {
            string result = "";
            ManagementClass mc = new ManagementClass(wmiClass);
            foreach (ManagementObject mo in mc.GetInstances())
            {
                if (mo[wmiMustBeTrue].ToString() == "True")
                {
                    //Only get the first one
                    if (result == "")
                    {
                        try
                        {
                            result = mo[wmiProperty].ToString();
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first instance's property as a string, or empty when the class has no
        /// instances; a null property value yields null, not empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string Identifier(string wmiClass, string wmiProperty)
        {
            string result = "";
            ManagementClass mc = new ManagementClass(wmiClass);
            foreach (ManagementObject mo in mc.GetInstances())
            {
                if (result == "")
                {
                    result = mo[wmiProperty]?.ToString();
                    break;
                }
            }

            return result;
        }

        #endregion

        #region Specific Identifiers

        /// <summary>
        /// MaxClockSpeed is appended only on the Name/Manufacturer fallback, so Name "X" with speed
        /// 3600 gives "X3600"; a UniqueId or ProcessorId result is returned as is.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetCpuId()
        {
            //Uses first CPU identifier available in order of preference
            //Don't get all identifiers, as it is very time consuming
            string retVal = Identifier("Win32_Processor", "UniqueId");
            if (retVal == "") //If no UniqueID, use ProcessorID
            {
                retVal = Identifier("Win32_Processor", "ProcessorId");
                if (retVal == "") //If no ProcessorId, use Name
                {
                    retVal = Identifier("Win32_Processor", "Name");
                    if (retVal == "") //If no Name, use Manufacturer
                    {
                        retVal = Identifier("Win32_Processor", "Manufacturer");
                    }

                    //Add clock speed for extra security
                    retVal += Identifier("Win32_Processor", "MaxClockSpeed");
                }
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetBiosId()
        {
            // Six BIOS fields are joined without separators, and an empty or null field adds
            // nothing, so different field values can produce the same combined string.
            return Identifier("Win32_BIOS", "Manufacturer")
                   + Identifier("Win32_BIOS", "SMBIOSBIOSVersion")
                   + Identifier("Win32_BIOS", "IdentificationCode")
                   + Identifier("Win32_BIOS", "SerialNumber")
                   + Identifier("Win32_BIOS", "ReleaseDate")
                   + Identifier("Win32_BIOS", "Version");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetDiscId()
        {
            return Identifier("Win32_DiskDrive", "Model")
                   + Identifier("Win32_DiskDrive", "Manufacturer")
                   + Identifier("Win32_DiskDrive", "Signature")
                   + Identifier("Win32_DiskDrive", "TotalHeads");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetMotherboardId()
        {
            return Identifier("Win32_BaseBoard", "Model")
                   + Identifier("Win32_BaseBoard", "Manufacturer")
                   + Identifier("Win32_BaseBoard", "Name")
                   + Identifier("Win32_BaseBoard", "SerialNumber");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetGraphicsCardId()
        {
            return Identifier("Win32_VideoController", "DriverVersion")
                   + Identifier("Win32_VideoController", "Name");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetMacId()
        {
            // Takes the MAC of the first adapter configuration whose IPEnabled is True, so
            // adapters without an IP binding are skipped.
            return Identifier("Win32_NetworkAdapterConfiguration", "MACAddress", "IPEnabled");
        }

        #endregion

        #region Public IP Address

        [MethodImpl(MethodImplOptions.NoInlining)]
        string GetPublicIpAddress()
        {
            // Any failure, such as no network or a non-success HTTP response, is swallowed and
            // reported as an empty string.
            try
            {
                var client = new WebClient();
                var publicIp = client.DownloadString("https://authenticate.example").Trim();

                return publicIp;
            }
            catch(Exception stupid)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Not cached: every read performs a new web request.
        /// </summary>
        public string IpAddress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetPublicIpAddress(); }
        }

        #endregion
    }
}
