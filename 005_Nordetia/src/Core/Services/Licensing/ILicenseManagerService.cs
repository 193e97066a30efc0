/*
 * Describes the license manager: license content is loaded or replaced from a file path or raw
 * bytes, then queried for validity, type, expiry, licensee, subscription and environment, for
 * feature gating through IsFeatureSupported, and for a people-count constraint tracked by the PCC
 * members and counters.
 */
using System;

namespace Nordetia.Core.Services.Licensing
{
    public enum LicenseEnvironment
    {
        Development,
        Production
    }

    public enum LicenseType
    {
        None,
        Evaluation,
        Full,
        Lite,
        Free
    }
    
    /// <summary>
    /// The features IsFeatureSupported can be asked about, one value per check.
    /// </summary>
    public enum SupportedFeature
    {
        ExportMetadata,
        AddLibrary,
        ExecuteFileMaintenanceJobs,
        CompleteLibraryMonitoring,
        ScanRAWFiles
    }

    public interface ILicenseManagerService
    {
        void ReplaceLicense(string newLicenseFilePath);
        void ReplaceLicense(byte[] newLicenseContent);
        void LoadLicense();
        void LoadLicense(byte[] licenseContent);
        void LoadLicense(string filePath);
        string GetLicenseFilePath();

        int WarningMaxPCCReachedVisibility();
        bool IsPCCWarningMsgOn();

        bool IsPCCLimitReached();
        bool HasPeopleCountConstraintAndOnTheLimit();
        bool HasNotPeopleCountConstraintOrIsOnTheLimit();
        void UpdatePeopleCountConstraint();
        void UpdateUIForPCC();
        int AmountOfIdPeople();
        bool MaxPCCReached();
        bool HasPeopleCountConstraint();
        
        /// <summary>
        /// PeopleInCache can be set by callers while MaxIdPeopleAllowed is read-only, so the
        /// allowed maximum comes from the implementation, not from callers.
        /// </summary>
        uint PeopleInCache { get; set; }
        uint MaxIdPeopleAllowed { get; }
        string PCCLicense { get; }
        bool CancelledLicense { get; set; }


        bool IsValidLicenseAvailable();
        bool IsLicenseExpired();
        LicenseType GetLicenseType();
        bool IsExtendedEvaluationLicense();
        DateTime? GetLicenseExpiryDate();
        int GetDaysUntilExpiry();
        string GetLicenseeEmail();
        string GetSubscriptionId();
        string LicenseId { get; }
        LicenseEnvironment GetLicenseEnvironment();
        
        bool IsFeatureSupported(SupportedFeature supportedFeature);
    }
}
