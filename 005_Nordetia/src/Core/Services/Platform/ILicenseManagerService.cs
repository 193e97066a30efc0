/*
 * Declares the licensing contract: enums naming gated features, license kinds and environments,
 * plus an interface that loads or replaces a license from a file path or raw bytes, then answers
 * questions about validity, expiry, licensee, environment and per-feature permission.
 */
using System;

namespace Nordetia.Core.Services.Platform
{
    public enum SupportedFeature
    {
        ExportMetadata,
        AddLibrary,
        ExecuteFileMaintenanceJobs,
        CompleteLibraryMonitoring
    }

    public enum LicenseType
    {
        None,
        Evaluation,
        Full
    }
    public enum LicenseEnvironment
    {
        Development,
        Production
    }

    public interface ILicenseManagerService
    {
        void ReplaceLicense(string newLicenseFilePath);
        void ReplaceLicense(byte[] newLicenseContent);

        void LoadLicense();
        void LoadLicense(byte[] licenseContent);
        void LoadLicense(string filePath);

        bool IsValidLicenseAvailable();
        bool IsLicenseExpired();
        LicenseType GetLicenseType();
        /// <summary>
        /// The return type is nullable, so an implementation can report that there is no expiry
        /// date.
        /// </summary>
        DateTime? GetLicenseExpiryDate();
        string GetLicenseeEmail();
        string GetSubscriptionId();
        string LicenseId { get; }
        LicenseEnvironment GetLicenseEnvironment();
        bool IsFeatureSupported(SupportedFeature supportedFeature);
    }
}
