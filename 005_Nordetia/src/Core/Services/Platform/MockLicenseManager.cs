/*
 * Answers every license query with fixed values and reads no license data. It reports a full,
 * unexpired, valid license in the development environment that expires twelve months after today.
 * The load and replace methods are empty, so the class keeps no state and needs no call order.
 */
using Nordetia.Core.Services.Platform;
using System;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Platform
{
    public class MockLicenseManager : ILicenseManagerService
    {
        public string LicenseId => StringTables.Strings.dAxqI50kKCb(81322);

        public DateTime? GetLicenseExpiryDate()
        {
            DateTime today = DateTime.Today;
            // The date is recomputed from the local date on each call, so it moves forward daily.
            // AddMonths clamps to the month end, so 29 February gives 28 February of the next
            // year.
            return today.AddMonths(12);
        }

        public string GetLicenseeEmail()
        {
            return StringTables.Strings.dAxqI50kKCb(81412);
        }

        public LicenseType GetLicenseType()
        {
            return LicenseType.Full;
        }

        public bool IsValidLicenseAvailable()
        {
            return true;
        }

        public void LoadLicense()
        {
            
        }

        public void ReplaceLicense(string newLicenseFilePath)
        {
            
        }

        public void ReplaceLicense(byte[] newLicenseContent)
        {
           
        }

        public void LoadLicense(string filePath)
        {
           
        }

        public void LoadLicense(byte[] fileContent)
        {
         
        }

        public bool IsFeatureSupported(SupportedFeature supportedFeature)
        {
            // Only these four features are enabled, and every other value falls to the default and
            // returns false.
            switch (supportedFeature)
            {
                case SupportedFeature.MetadataExportImport:
                case SupportedFeature.HierarchyTags:
                case SupportedFeature.ImageRepair:
                case SupportedFeature.MapView:
                    return true;
                default:
                    return false;
            }
        }

        public string GetSubscriptionId()
        {
            return Guid.NewGuid().ToString();
        }

        public LicenseEnvironment GetLicenseEnvironment()
        {
            return LicenseEnvironment.Development;
        }

        public bool IsLicenseExpired()
        {
            return false;
        }
    }
}
